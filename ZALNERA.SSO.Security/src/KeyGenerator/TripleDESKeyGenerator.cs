/*
 * Builds a 24-byte 3DES key and an 8-byte IV by interleaving eight seed bytes with 24 random key
 * bytes. The 32-byte result repeats one seed byte followed by three key bytes; its first 24 bytes
 * become the key and its last 8 the IV. The seed is a fresh random IV in the first constructor and
 * the first eight challenge bytes in the second.
 */
using System;
using System.Security.Cryptography;

namespace ZALNERA.SSO.Security.KeyGenerator
{
    public class KeyGeneratorFactory
    {
        /// <summary>
        /// Returns the variant seeded by its own random IV, not by a challenge.
        /// </summary>
        public static IKeyGenerator Create()
        {
            return new TripleDESKeyGenerator();
        }
    }

    public class TripleDESKeyGenerator : IKeyGenerator
    {
        private const int _keySize = 24;
        private const int _ivSize = 8;

        private byte[] _key;
        private byte[] _iv;

        private int _hasDealWithBitCount = 0;

        public TripleDESKeyGenerator()
        {
            var des = new TripleDESCryptoServiceProvider();
            des.GenerateKey();
            byte[] key1 = des.Key;
            des.GenerateIV();
            byte[] iv1 = des.IV;

            byte[] keys = new byte[_keySize + _ivSize];

            _key = new byte[_keySize];
            _iv = new byte[_ivSize];

            for (int i = 0; i < _ivSize; i++)
            {
                keys[i * 4] = iv1[i];
                Array.Copy(key1, i * 3, keys, i * 4 + 1, 3);
            }
            Array.Copy(keys, 0, _key, 0, _keySize);
            Array.Copy(keys, _keySize, _iv, 0, _ivSize);
        }

        public TripleDESKeyGenerator(byte[] clientRandom1)
        {
            // Only the first eight bytes are read, and shorter input is rejected before any key is
            // generated.
            if (clientRandom1.Length < _ivSize)
            {
                throw new ArgumentOutOfRangeException("clientRandom1 参数长度错误");
            }
            var des = new TripleDESCryptoServiceProvider();
            des.GenerateKey();
            byte[] key1 = des.Key;

            byte[] keys = new byte[_keySize + _ivSize];

            _key = new byte[_keySize];
            _iv = new byte[_ivSize];

            for (int i = 0; i < _ivSize; i++)
            {
                // For i = 1 the seed byte lands at 4 and key bytes 3–5 at 5–7. Block i = 6 starts
                // at 24, so the IV is seed byte 6, key bytes 18–20, seed byte 7, then key bytes
                // 21–23.
                keys[i * 4] = clientRandom1[i];
                Array.Copy(key1, i * 3, keys, i * 4 + 1, 3);
            }
            Array.Copy(keys, 0, _key, 0, _keySize);
            Array.Copy(keys, _keySize, _iv, 0, _ivSize);
        }

        public byte[] GenerateKey()
        {
            // Returns the stored array itself, so a caller that changes it also changes what later
            // calls return.
            return _key;
        }

        public byte[] GenerateIV()
        {
            return _iv;
        }
    }
}
