/*
 * Encrypts and decrypts byte arrays with Triple DES in CBC mode with PKCS7 padding, using the
 * caller's key and 8-byte IV. Encrypt's output is always a multiple of 8 bytes and one to eight
 * bytes longer than its input, and Decrypt strips that padding again.
 */
using System.Security.Cryptography;

namespace ZALNERA.SSO.Security
{
    /// <summary>
    /// 3DES加密解密
    /// </summary>
    public class TripleDES
    {
        /// <summary>
        /// 3DES加密
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="key"></param>
        /// <param name="iv"></param>
        /// <returns></returns>
        public static byte[] Encrypt(byte[] buffer, byte[] key, byte[] iv)
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            TripleDESCryptoServiceProvider provider = new TripleDESCryptoServiceProvider();
            // CBC with an 8-byte block needs an 8-byte IV; PKCS7 always adds padding, so 16 input
            // bytes become 24.
            provider.Mode = CipherMode.CBC;
            provider.Padding = PaddingMode.PKCS7;
            provider.BlockSize = 64;
            provider.FeedbackSize = 8;
            CryptoStream encStream = new CryptoStream(stream, provider.CreateEncryptor(key, iv), CryptoStreamMode.Write);
            encStream.Write(buffer, 0, buffer.Length);
            // FlushFinalBlock writes the last padded block; reading the stream before this call
            // would leave that block out.
            encStream.FlushFinalBlock();
            byte[] result = stream.ToArray();
            encStream.Close();
            stream.Close();
            return result;
        }

        /// <summary>
        /// 3DES解密
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="key"></param>
        /// <param name="iv"></param>
        /// <returns></returns>
        public static byte[] Decrypt(byte[] buffer, byte[] key, byte[] iv)
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream(buffer);
            TripleDESCryptoServiceProvider provider = new TripleDESCryptoServiceProvider();
            provider.Mode = CipherMode.CBC;
            provider.Padding = PaddingMode.PKCS7;
            provider.BlockSize = 64;
            provider.FeedbackSize = 8;
            // A wrong key or IV usually fails the padding check and throws CryptographicException
            // during CopyTo. A buffer that is not a whole number of 8-byte blocks also throws.
            CryptoStream decStream = new CryptoStream(stream, provider.CreateDecryptor(key, iv), CryptoStreamMode.Read);
            System.IO.MemoryStream result = new System.IO.MemoryStream();
            decStream.CopyTo(result);
            return result.ToArray();
        }
    }
}
