/*
 * Gzip-compresses a byte array entirely in memory.
 */
using System.IO;
using System.IO.Compression;

namespace Utils
{
    public class ZipUtils
    {
        /// <summary>
        /// gzip压缩
        /// </summary>
        public static byte[] Compress(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(ms, CompressionMode.Compress))
                {
                    gzip.Write(data, 0, data.Length);
                }
                // Read only after the inner using ends, because disposing the GZipStream writes
                // its last block and the gzip footer into ms.
                return ms.ToArray();
            }
        }
    }
}
