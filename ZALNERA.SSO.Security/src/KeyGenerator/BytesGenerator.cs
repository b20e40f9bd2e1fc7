/*
 * Produces byte arrays from the platform's cryptographic RandomNumberGenerator, either 256 bytes
 * or any requested length.
 */
using System.Text;
using System.Security.Cryptography;

namespace ZALNERA.SSO.Security.KeyGenerator
{
    /// <summary>
    /// 随机数生成器
    /// </summary>
    public class BytesGenerator
    {
        /// <summary>
        /// 生成客户端第一随机数
        /// </summary>
        /// <returns></returns>
        public static byte[] GeneratorCR1()
        {
            // Used as a challenge, 256 bytes give one mix-up byte for each of up to 256 packed
            // 16-byte blocks, that is 4096 bytes.
            var generator = RandomNumberGenerator.Create();
            byte[] bytes = new byte[256];
            generator.GetBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// 生成指定长度的随机数
        /// </summary>
        /// <param name="length">随机数字节长度</param>
        /// <returns></returns>
        public static byte[] Generator(int length)
        {
            var generator = RandomNumberGenerator.Create();
            // A negative length throws when the array is created; a length of zero returns an
            // empty array.
            byte[] bytes = new byte[length];
            generator.GetBytes(bytes);
            return bytes;
        }
    }
}
