/*
 * Turns a plain token into an AuthContents and back, keyed by a Base64 challenge number. Encrypt
 * decodes the challenge and builds a 3DES key and IV from it, then encrypts the UTF-8 token. It
 * packs the ciphertext with that key and IV into 16-byte blocks rotated according to the challenge
 * bytes. The packed bytes are signed with a SHA-256 digest keyed by SSOSettings.Instance.Key2.
 * Decrypt reverses these steps: it checks the digest first and reads the key and IV back out of
 * the packed bytes, so both sides must use the same challenge and the same Key2.
 */
using System;
using System.Text;
using ZALNERA.SSO.Security.KeyGenerator;
using ZALNERA.SSO.Security.MixUpAlgorithm;
using ZALNERA.SSO.Security.HashAlgorithm;
using ZALNERA.SSO.Utility;

namespace ZALNERA.SSO.Security
{
    /// <summary>
    /// 单点产品身份验证加密解密
    /// </summary>
    public class AuthTokenFacade
    {
        /// <summary>
        /// Encrypt logs only lengths, never the token text.
        /// </summary>
        private readonly ZALNERA.SSO.Utility.Logging.ILogger logger = ZALNERA.SSO.Utility.Logging.LogManager.GetLogger(typeof(AuthTokenFacade));
        /// <summary>
        /// 加密验证原始令牌
        /// </summary>
        /// <param name="token">原始令牌</param>
        /// <param name="challengeNumber">随机码</param>
        /// <returns></returns>
        public AuthContents Encrypt(string token, string challengeNumber)
        {
            // The challenge bytes serve twice: the first eight seed the key and IV, and one byte
            // per 16-byte packed block picks that block's rotation. The challenge therefore needs
            // at least eight bytes and at least one byte per block, or the key generator or the
            // block loop throws.
            byte[] clientRandom1 = GeneralConverter.FromBase64String(challengeNumber);
            TripleDESKeyGenerator keyGenerator = new TripleDESKeyGenerator(clientRandom1);
            // The key is 24 bytes and the IV 8, each mixing challenge bytes with fresh random
            // bytes. So two calls with the same token and challenge give different AuthToken
            // values.
            byte[] key = keyGenerator.GenerateKey();
            byte[] iv = keyGenerator.GenerateIV();

            //DES原始数据加密
            byte[] rawTokenBytes = GeneralConverter.GetUTF8Bytes(token);
            byte[] rawDESEncrypt = this.TripleDESEncrypt(rawTokenBytes, key, iv);

            //矩阵数据转换
            byte[] matrixEncrypt = this.MatrixEncrypt(rawDESEncrypt, key, iv, clientRandom1);

            //哈希散列值
            byte[] hashCode = this.ComputeHash(matrixEncrypt);

            // Each hash byte becomes two lowercase hex digits, so the 32-byte digest yields a
            // 64-character AuthMAC.
            StringBuilder hashCodeBuilder = new StringBuilder();
            foreach (byte item in hashCode)
            {
                hashCodeBuilder.Append(string.Format("{0:x2}", item));
            }

            logger.Info(string.Format("加密原始令牌:\r\n    原数据长度:{0}\r\n    DES加密数据长度:{1}\r\n    矩阵混淆数据长度:{2}",
                token.Length,
                rawDESEncrypt.Length,
                matrixEncrypt.Length));

            //放回验证数据体
            AuthContents authContent = new AuthContents();
            // AuthNum carries the challenge unchanged so the receiving side can pass it back to
            // Decrypt; LoginId is left unset here.
            authContent.AuthNum = challengeNumber;
            authContent.AuthToken = GeneralConverter.ToBase64String(matrixEncrypt);
            authContent.AuthMAC = hashCodeBuilder.ToString();
            return authContent;
        }

        /// <summary>
        /// 解密验证令牌
        /// </summary>
        /// <param name="content"></param>
        /// <param name="challengeNumber"></param>
        /// <returns></returns>
        public string Decrypt(AuthContents content, string challengeNumber)
        {
            //获取加密的数据体
            byte[] matrixEncrypt = GeneralConverter.FromBase64String(content.AuthToken);
            //客户端计算哈希
            if(matrixEncrypt==null || matrixEncrypt.Length==0)
            {
                // Empty input and a failed digest check both return an empty string, so callers
                // must treat empty as rejection; errors in the later unpacking and 3DES steps are
                // not caught here.
                return string.Empty;
            }
            // The digest covers the packed bytes exactly as received, before any rotation is
            // undone, which is what Encrypt hashed.
            byte[] hashCode = this.ComputeHash(matrixEncrypt);

            //客户端第一随机数
            byte[] clientRandom1 = GeneralConverter.FromBase64String(challengeNumber);
            if(clientRandom1==null || clientRandom1.Length==0)
            {
                return string.Empty;
            }

            //哈希包计算
            StringBuilder hashCodeBuilder = new StringBuilder();
            foreach (byte item in hashCode)
            {
                hashCodeBuilder.Append(string.Format("{0:x2}", item));
            }
            //做哈希的校验
            if(!hashCodeBuilder.ToString().ToLower().Equals(content.AuthMAC?.ToLower()))
            {
                // Both sides are compared in lowercase, so an uppercase AuthMAC still matches, and
                // a null AuthMAC becomes null through ?. and fails. Checking here keeps altered
                // tokens from reaching the unpacking and 3DES steps.
                return string.Empty;
            }

            // These are filled by MatrixDecrypt from the length headers inside the token, not
            // rebuilt from the challenge.
            byte[] key = null;
            byte[] iv = null;
            //矩阵块置换
            byte[] rawByteDES = this.MatrixDecrypt(matrixEncrypt, out key, out iv, clientRandom1);

            //3DES解密
            byte[] decryptBytes = this.TripleDESDecrypt(rawByteDES, key, iv);

            //原数据
            string decryptString = GeneralConverter.GetUTF8String(decryptBytes).TrimEnd('\0');
            // TripleDES.Decrypt has already removed the PKCS7 padding; TrimEnd only removes
            // trailing NUL characters from the decoded text.
            return decryptString;
        }

        #region - 私有函数 -
        /// <summary>
        /// TripleDES加密
        /// </summary>
        /// <param name="buffer">原始数据</param>
        /// <returns></returns>
        private byte[] TripleDESEncrypt(byte[] buffer, byte[] key, byte[] iv)
        {
            return TripleDES.Encrypt(buffer, key, iv);
        }

        /// <summary>
        /// TripleDES解密
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="key"></param>
        /// <param name="iv"></param>
        /// <returns></returns>
        private byte[] TripleDESDecrypt(byte[] buffer, byte[] key, byte[] iv)
        {
            return TripleDES.Decrypt(buffer, key, iv);
        }

        /// <summary>
        /// 矩阵加密
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="key"></param>
        /// <param name="iv"></param>
        /// <param name="clientRandom1"></param>
        /// <returns></returns>
        private byte[] MatrixEncrypt(byte[] buffer, byte[] key, byte[] iv, byte[] clientRandom1)
        {
            // A fresh algorithm per call keeps its header and content state apart from other
            // calls. Key and IV must be assigned before Encrypt, because packing reads their
            // lengths.
            MixUpAlgorithm.MixUpAlgorithm algorithm = MixUpAlgorithmFactory.Create(clientRandom1);
            algorithm.Key = key;
            algorithm.IV = iv;
            return algorithm.Encrypt(buffer);
        }

        /// <summary>
        /// 矩阵解密
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="key"></param>
        /// <param name="iv"></param>
        /// <param name="clientRandom1"></param>
        /// <returns></returns>
        private byte[] MatrixDecrypt(byte[] buffer, out byte[] key, out byte[] iv, byte[] clientRandom1)
        {
            // Key and IV can only be read after Decrypt, which parses them out of the unpacked
            // bytes.
            MixUpAlgorithm.MixUpAlgorithm algorithm = MixUpAlgorithmFactory.Create(clientRandom1);
            byte[] decrypt = algorithm.Decrypt(buffer);
            key = algorithm.Key;
            iv = algorithm.IV;
            return decrypt;
        }

        /// <summary>
        /// 做哈希计算
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        private byte[] ComputeHash(byte[] buffer)
        {
            var algorithm = HashAlgorithmFactory.Create();
            // Key2 from settings is the digest key, so the issuing and checking sides must share
            // the same value.
            algorithm.Key = GeneralConverter.GetUTF8Bytes(SSOSettings.Instance.Key2);
            return algorithm.ComputeHash(buffer);
        }

        #endregion
    }
}
