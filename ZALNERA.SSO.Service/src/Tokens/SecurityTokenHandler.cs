/*
 * Turns a filled SecurityToken into its transport form. Values become a query string through
 * QueryStringHelper.MakeUrl, and AuthTokenFacade encrypts that string with the token's challenge
 * number, so CreateToken must have run first.
 */
using ZALNERA.SSO.Security;
using ZALNERA.SSO.Utility;

namespace ZALNERA.SSO.Tokens
{
    /// <summary>
    /// 安全令牌的写出：以客户端随机数加密令牌内容
    /// </summary>
    public class SecurityTokenHandler
    {
        /// <summary>
        /// 写出令牌
        /// </summary>
        /// <param name="token">已生成内容的令牌</param>
        /// <returns></returns>
        public virtual AuthContents WriteToken(SecurityToken token)
        {
            return new AuthTokenFacade().Encrypt(QueryStringHelper.MakeUrl(token.Values), token.ChallengeNumber);
        }
    }
}
