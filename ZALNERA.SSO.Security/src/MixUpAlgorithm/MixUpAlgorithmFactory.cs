/*
 * Always builds a new Matrix16Transpose around the given code, so each call gets its own header
 * and content state.
 */
namespace ZALNERA.SSO.Security.MixUpAlgorithm
{
    /// <summary>
    /// 构造混淆算法工厂
    /// </summary>
    public class MixUpAlgorithmFactory
    {
        public static MixUpAlgorithm Create(byte[] mixUpCode)
        {
            return new Matrix16Transpose(mixUpCode);
        }
    }
}
