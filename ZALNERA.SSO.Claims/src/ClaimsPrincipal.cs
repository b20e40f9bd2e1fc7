/*
 * Wraps a ClaimsIdentity as the principal of a sign-on request and treats the keys of SystemCodes
 * as its roles, so IsInRole(code) is true only for systems in that dictionary.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace ZALNERA.SSO.Claims
{
    /// <summary>
    /// 单点登录的用户主体
    /// </summary>
    public class ClaimsPrincipal : IClaimsPrincipal
    {
        public ClaimsPrincipal(ClaimsIdentity identity)
        {
            Identity = identity;
            SystemCodes = new Dictionary<string, SystemCodeInfo>();
        }

        public ClaimsIdentity Identity { get; private set; }
        public string SystemCode { get; set; }
        public Dictionary<string, SystemCodeInfo> SystemCodes { get; set; }
        public string ChallengeNumer { get; set; }
        public DateTime ClientDate { get; set; }

        /// <summary>
        /// The explicit IPrincipal member returns the same ClaimsIdentity that the typed Identity
        /// property exposes.
        /// </summary>
        IIdentity IPrincipal.Identity
        {
            get { return Identity; }
        }

        /// <summary>
        /// 角色即可以访问的系统代码
        /// </summary>
        public bool IsInRole(string role)
        {
            return SystemCodes.ContainsKey(role);
        }
    }
}
