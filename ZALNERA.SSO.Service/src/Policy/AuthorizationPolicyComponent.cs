/*
 * Stamps token lifetime settings and the client clock offset onto a principal's claims.
 * SecurityToken.CreateToken later copies expireTime and clientTimeInterval from these claims, so
 * Evaluate must run on the principal first.
 */
using System;
using ZALNERA.SSO.Claims;
using ZALNERA.SSO.Utility;

namespace ZALNERA.SSO.Policy
{
    /// <summary>
    /// 令牌有效期策略：有效期取自 Setting.xml 的 Policy 节点，并记下服务器与客户端的时间差
    /// </summary>
    public class AuthorizationPolicyComponent : IAuthorizationPolicy
    {
        public void Evaluate(IClaimsPrincipal principal)
        {
            ClaimCollection claims = principal.Identity.Claims;
            claims["expireTime"] = SSOSettings.Instance.Value("Policy/@ExpireTime");
            claims["mobileExpireTime"] = SSOSettings.Instance.Value("Policy/@MobileExpireTime");
            // Ticks are 100-nanosecond units: a client clock 5 seconds behind the server gives
            // 50000000, and a client clock ahead of the server gives a negative value.
            claims["clientTimeInterval"] = (DateTime.Now - principal.ClientDate).Ticks.ToString();
        }
    }
}
