/*
 * Hashes either a UTF-8 string or a whole file's bytes with MD5, and both paths share one hex
 * formatter.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Common.Util
{
    /// <summary>
    /// MD5：小写十六进制，与catalog.dat第二列比较
    /// </summary>
    public class MD5Util
    {
        public static string GetMD5String(string text)
        {
            return ToHex(Encoding.UTF8.GetBytes(text));
        }

        public static string GetFileMd5(string path)
        {
            // The whole file is read into memory at once, so memory use grows with file size.
            return ToHex(File.ReadAllBytes(path));
        }

        private static string ToHex(byte[] bytes)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in md5.ComputeHash(bytes))
                {
                    // "x2" writes two lowercase digits per byte and keeps leading zeros, so byte
                    // 10 becomes "0a" and the 16-byte digest becomes 32 characters.
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }
    }
}
