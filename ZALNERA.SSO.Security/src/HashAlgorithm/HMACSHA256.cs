/*
 * Keyed digest used for AuthMAC: the buffer is followed by the key bytes and the whole is hashed
 * with SHA-256.
 */
using System;

namespace ZALNERA.SSO.Security.HashAlgorithm
{
    public class HMACSHA256 : ZALNERA.SSO.Security.HashAlgorithm.HashAlgorithm
    {
        private byte[] _key;

        public override byte[] Key
        {
            get
            {
                return this._key;
            }
            set
            {
                this._key = value;
            }
        }

        /// <summary>
        /// 计算哈希值
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public override byte[] ComputeHash(byte[] buffer)
        {
            //消息尾部附加密钥
            byte[] keyedBuffer = new byte[buffer.Length + this.Key.Length];
            // Message bytes come first and key bytes last; Key must be set and non-null or the
            // length read above throws.
            Array.Copy(buffer, 0, keyedBuffer, 0, buffer.Length);
            Array.Copy(this.Key, 0, keyedBuffer, buffer.Length, this.Key.Length);

            var algorithm = new System.Security.Cryptography.SHA256Managed();
            algorithm.ComputeHash(keyedBuffer);
            // Hash holds the 32-byte result of the ComputeHash call just made.
            return algorithm.Hash;
        }
    }
}
