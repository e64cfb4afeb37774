/*
 * A compile-time constant: a loopback server address on port 8080.
 */
namespace Velnera.Utils
{
    public class GlobalDefines
    {
        /// <summary>
        /// 配置文件中没有ImageGalleryAPI时的服务端地址
        /// </summary>
        public const string ImageGalleryAPI = "http://127.0.0.1:8080/";
    }
}
