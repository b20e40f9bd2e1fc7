using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace ZALNERA.SSO.Claims
{
    /// <summary>
    /// 单点登录的用户主体
    /// </summary>
    public interface IClaimsPrincipal : IPrincipal
    {
        /// <summary>
        /// 用户身份
        /// </summary>
        new ClaimsIdentity Identity { get; }

        /// <summary>
        /// 请求登录的系统代码
        /// </summary>
        string SystemCode { get; set; }

        /// <summary>
        /// 用户可以访问的系统，以系统代码为键
        /// </summary>
        Dictionary<string, SystemCodeInfo> SystemCodes { get; set; }

        /// <summary>
        /// 客户端随机数（Base64）
        /// </summary>
        string ChallengeNumer { get; set; }

        /// <summary>
        /// 客户端时间
        /// </summary>
        DateTime ClientDate { get; set; }
    }
}
