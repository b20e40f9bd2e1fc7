/*
 * Hashes UTF-8 text with SHA-1 and reuses MD5Helper.ToHex, so the result is 40 lowercase hex
 * characters; a null input fails in Encoding.GetBytes before any hashing.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZALNERA.SSO.Utility.Helpers
{
    /// <summary>
    /// SHA-1 摘要
    /// </summary>
    public static class SHA1Helper
    {
        /// <summary>
        /// 计算字符串（UTF-8）的SHA-1，返回小写十六进制，与用户表中保存的密码格式一致
        /// </summary>
        public static string GetSHA1HashData(string value)
        {
            using (var algorithm = SHA1.Create())
            {
                return MD5Helper.ToHex(algorithm.ComputeHash(Encoding.UTF8.GetBytes(value)));
            }
        }
    }
}
