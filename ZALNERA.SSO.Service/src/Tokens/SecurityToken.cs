/*
 * Builds the name/value content of a single sign-on token from an authorized principal and keeps
 * the principal's challenge number. SecurityTokenHandler later serializes Values and encrypts them
 * with that number. Each call to CreateToken replaces any earlier Values.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using ZALNERA.SSO.Claims;

namespace ZALNERA.SSO.Tokens
{
    /// <summary>
    /// 安全令牌，内容为单点登录客户端读取的键值
    /// </summary>
    public class SecurityToken
    {
        /// <summary>
        /// 加密令牌用的客户端随机数
        /// </summary>
        public string ChallengeNumber { get; private set; }

        /// <summary>
        /// 令牌内容
        /// </summary>
        public NameValueCollection Values { get; private set; }

        /// <summary>
        /// 由用户主体生成令牌内容，systemCodes 的格式为 Code,Name,Display(1/0),OrderIndex,Url;...
        /// </summary>
        /// <param name="principal">已授权的用户主体</param>
        public virtual void CreateToken(IClaimsPrincipal principal)
        {
            ClaimsIdentity identity = principal.Identity;
            ChallengeNumber = principal.ChallengeNumer;
            Values = new NameValueCollection();
            // Systems are sorted by OrderIndex, each written as Code,Name,1/0,OrderIndex,Url and
            // joined with semicolons: {A, Alpha, shown, 2, u1} and {B, Beta, hidden, 1, u2} give
            // B,Beta,0,1,u2;A,Alpha,1,2,u1.
            Values["systemCodes"] = string.Join(";", principal.SystemCodes.Values.OrderBy(s => s.OrderIndex)
                .Select(s => string.Join(",", s.SystemCode, s.Name, s.Display ? "1" : "0", s.OrderIndex, s.SystemURL)));
            Values["logonUserID"] = identity.UserName;
            Values["logonTime"] = identity.LogonTime.ToString("yyyy-MM-dd HH:mm:ss");
            // Both times use local server time in 24-hour form, and lastAccessTime is the moment
            // the token is created.
            Values["lastAccessTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Values["realName"] = identity.RealName;
            Values["expireTime"] = identity.Claims["expireTime"];
            Values["clientTimeInterval"] = identity.Claims["clientTimeInterval"];
            Values["passwordExpireDays"] = identity.PasswordExpireDays.ToString();
        }
    }
}
