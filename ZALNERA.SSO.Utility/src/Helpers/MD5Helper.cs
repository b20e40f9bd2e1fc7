/*
 * Hashes UTF-8 text with MD5 into lowercase hex. ToHex is shared with SHA1Helper, so both digests
 * use the same text form.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZALNERA.SSO.Utility.Helpers
{
    /// <summary>
    /// MD5 摘要
    /// </summary>
    public static class MD5Helper
    {
        /// <summary>
        /// 计算字符串（UTF-8）的MD5，返回小写十六进制
        /// </summary>
        public static string GetMD5(string value)
        {
            using (var algorithm = MD5.Create())
            {
                return ToHex(algorithm.ComputeHash(Encoding.UTF8.GetBytes(value)));
            }
        }

        internal static string ToHex(byte[] hash)
        {
            var builder = new StringBuilder();
            foreach (byte item in hash)
            {
                // Two lowercase digits per byte, so a 16-byte MD5 digest gives 32 characters and a
                // 20-byte SHA-1 digest gives 40.
                builder.Append(item.ToString("x2"));
            }
            return builder.ToString();
        }
    }
}
