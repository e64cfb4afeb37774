/*
 * Hashes a file's contents with MD5, reading the file as a stream.
 */
using System;
using System.IO;

namespace Utils
{
    public class MD5
    {
        /// <summary>
        /// 文件内容的MD5，32位十六进制
        /// </summary>
        public static string GetFileMd5(string path)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                // BitConverter writes bytes as "0A-FF"; dropping the dashes and lowercasing gives
                // "0aff".
                return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLower();
            }
        }
    }
}
