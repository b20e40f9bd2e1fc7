/*
 * Contract for producing a 3DES key and IV; implementations decide how these are derived.
 */
namespace ZALNERA.SSO.Security.KeyGenerator
{
    /// <summary>
    /// 初始化向量/密码生成器
    /// </summary>
    public interface IKeyGenerator
    {
        byte[] GenerateKey();

        byte[] GenerateIV();
    }
}
