/*
 * Defines the sections a packed buffer carries and the abstract contract for a reversible mix-up.
 * Key and IV go in with the data on Encrypt and come back out on Decrypt, and MixUpCode supplies
 * the choice made for each block. Matrix16Transpose is the implementation the factory returns, and
 * it ignores the context argument.
 */
namespace ZALNERA.SSO.Security.MixUpAlgorithm
{
    /// <summary>
    /// 各矩阵块类型
    /// </summary>
    public enum MatrixTypes
    {
        /// <summary>
        /// Each description matches its member name; Matrix16Transpose uses these values as keys
        /// for its header and content dictionaries.
        /// </summary>
        [ZALNERA.SSO.Utility.Enums.EnumDescriptor(Description="TOKEN")]
        TOKEN,
        [ZALNERA.SSO.Utility.Enums.EnumDescriptor(Description = "KEY")]
        KEY,
        [ZALNERA.SSO.Utility.Enums.EnumDescriptor(Description = "IV")]
        IV,
        [ZALNERA.SSO.Utility.Enums.EnumDescriptor(Description = "MATRIX")]
        MATRIX
    }

    /// <summary>
    /// 混淆算法
    /// </summary>
    public abstract class MixUpAlgorithm
    {
        /// <summary>
        /// 秘钥
        /// </summary>
        public abstract byte[] Key { get; set; }

        /// <summary>
        /// 初始化向量
        /// </summary>
        public abstract byte[] IV { get; set; }

        /// <summary>
        /// 置换法代码，给出每个矩阵块的转置
        /// </summary>
        public abstract byte[] MixUpCode { get; set; }

        /// <summary>
        /// 算法基础上的加密
        /// </summary>
        /// <param name="buffer">需要加密的数据块</param>
        /// <returns></returns>
        public abstract byte[] Encrypt(byte[] buffer, object context = null);

        /// <summary>
        /// 算法基础上的解密
        /// </summary>
        /// <param name="buffer">解密数据块</param>
        /// <returns></returns>
        public abstract byte[] Decrypt(byte[] buffer, object context = null);
    }
}
