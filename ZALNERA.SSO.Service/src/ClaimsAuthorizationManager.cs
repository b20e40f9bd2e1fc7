/*
 * Decides on the sign-on server which systems a user may reach, and issues the token for an
 * authorized principal. CheckAccess merges the user's granted systems with the default systems,
 * removes systems blocked for that user, and stores the result on the principal.
 * GenerateSecurityToken then evaluates policies, may swap in the mobile expiry, writes the token
 * and stamps its expiry. SetCookieExpireTime uses the same expiry arithmetic as the client-side
 * cookie check.
 */
using System;
using System.Collections.Generic;
using ZALNERA.SSO.Claims;
using ZALNERA.SSO.Security;
using ZALNERA.SSO.Management.BLL;
using ZALNERA.SSO.Utility;
using ZALNERA.SSO.Tokens;
using ZALNERA.SSO.Policy;
using ZALNERA.SSO.Utility.Logging;


namespace ZALNERA.SSO.Service {
    /// <summary>
    /// Provides authorization capabilities for a request.
    /// </summary>
    public class ClaimsAuthorizationManager {
        private readonly ILogger logger = LogManager.GetLogger(typeof (ClaimsAuthorizationManager));

        /// <summary>
        /// Authorizes the specified principal.
        /// </summary>
        /// <param name="principal">The principal.</param>
        /// <param name="validateCode">The validateCode.</param>
        /// <returns>
        /// A <see cref="bool"/> indicating if the principal has access to the requested system or not.
        /// </returns>
        public virtual bool CheckAccess(IClaimsPrincipal principal, out ValidateCode validateCode) {
            // These argument checks throw before any database access, and validateCode is not
            // assigned when they do.
            if (principal == null)
                throw new ArgumentNullException("principal");

            if (principal.Identity == null)
                throw new ArgumentNullException("principal.Identity");

            if (string.IsNullOrEmpty(principal.Identity.UserName))
                throw new ArgumentNullException("principal.Identity.UserName");

            AuthInfoService authInfoSrv = new AuthInfoService();
            // Starts from the systems granted through AuthInfo, keyed by system code.
            Dictionary<string, Management.DAL.Models.ConnectedSystem> systemCodesDB = authInfoSrv.GetUserAllSystemCodeByUserID(principal.Identity.UserName);
            ConnectedSystemService systemService = new ConnectedSystemService();
            List<Management.DAL.Models.ConnectedSystem> sysDefaultList = systemService.GetConnectedSystemList(" DefaultSystem=1 ");
            if (sysDefaultList.Count > 0) {
                foreach (var systemDefault in sysDefaultList) {
                    // Default systems are added only when not already granted, so a granted row
                    // wins over a default row with the same code.
                    if (!systemCodesDB.ContainsKey(systemDefault.SystemCode)) {
                        systemCodesDB.Add(systemDefault.SystemCode, systemDefault);
                    }
                }
            }
            SystemUserBlockService userBlockService = new SystemUserBlockService();
            // Blocks are looked up by the user name, quoted into the condition with apostrophes
            // doubled. They are removed after defaults are merged, so a block also hides a default
            // system.
            List<Management.DAL.Models.SystemUserBlock> currUserBlockSystems = userBlockService.GetModelList("UserID='" + principal.Identity.UserName.Replace("'", "''") + "'");
            if (currUserBlockSystems.Count > 0) {
                foreach (var userBlockSystem in currUserBlockSystems) {
                    if (systemCodesDB.ContainsKey(userBlockSystem.SystemCode)) {
                        systemCodesDB.Remove(userBlockSystem.SystemCode);
                    }
                }
            }

            // For example, granted A, default B and blocked A leaves only B.
            Dictionary<string, SystemCodeInfo> systemCodes = new Dictionary<string, SystemCodeInfo>();
            foreach (var systemStr in systemCodesDB.Keys) {
                systemCodes.Add(systemStr, new SystemCodeInfo() { 
                SystemCode = systemCodesDB[systemStr].SystemCode,
                Name = systemCodesDB[systemStr].ShortName,
                SystemURL = systemCodesDB[systemStr].SystemURL,
                OrderIndex = systemCodesDB[systemStr].OrderIndex,
                Display=systemCodesDB[systemStr].Display
                });
            }

            
            // Fails with SystemNotExists when nothing remains, or when the principal names a
            // system that is not in the set. On failure, principal.SystemCodes is left untouched.
            if (systemCodes.Count == 0 || (!string.IsNullOrEmpty(principal.SystemCode) && !systemCodesDB.ContainsKey(principal.SystemCode))) {
                validateCode = ValidateCode.SystemNotExists;
                return false;
            } else {
                validateCode = ValidateCode.Success;
                principal.SystemCodes = systemCodes;
                return true;
            }
        }

        /// <summary>
        /// Generates a security token representing a principal.
        /// </summary>
        /// <param name="principal">The principal.</param>
        /// <returns>An <see cref="AuthContents"/> containing the written token of the principal.</returns>
        public virtual AuthContents GenerateSecurityToken(IClaimsPrincipal principal) {
            if (principal == null)
                throw new ArgumentNullException("principal");

            // Policies are evaluated before the token is created, so the token is built from the
            // principal as the evaluation leaves it.
            ApplyAuthorizationPolicies(principal);

            var req = System.Web.HttpContext.Current.Request;
            // The expireTime claim is replaced only when the query value is exactly "1" and a
            // non-empty mobileExpireTime claim exists. The indexer removes the old expireTime
            // claim first.
            if (!string.IsNullOrEmpty(req.QueryString["mobileExpireTime"]) && req.QueryString["mobileExpireTime"] == "1") {
                if (!string.IsNullOrEmpty(principal.Identity.Claims["mobileExpireTime"])) {
                    principal.Identity.Claims["expireTime"] = principal.Identity.Claims["mobileExpireTime"];
                }

            }
            // Token creation and writing both go through ServiceConfiguration.Instance, and the
            // expiry is stamped on the written AuthContents afterwards.
            var securityToken = ServiceConfiguration.Instance.SecurityToken;
            securityToken.CreateToken(principal);
            AuthContents authContents = ServiceConfiguration.Instance.SecurityTokenHandler.WriteToken(securityToken);
            // Runs after the mobile substitution, so it reads the replaced expireTime claim.
            SetCookieExpireTime(principal, authContents);
            return authContents;
        }
        
        /// <summary>
        /// 策略评估
        /// </summary>
        /// <param name="principal">The principal.</param>
        private void ApplyAuthorizationPolicies(IClaimsPrincipal principal) { 
            IAuthorizationPolicy authorizationPolicy = new AuthorizationPolicyComponent();
            authorizationPolicy.Evaluate(principal);
        }

        private void SetCookieExpireTime(IClaimsPrincipal principal, AuthContents authContents) {
            TimeSpan expireTime = TimeSpan.Zero;
            if (!string.IsNullOrEmpty(principal.Identity.Claims["expireTime"])) {
                // TimeSpan.Parse throws on an unparseable expireTime claim; a missing claim leaves
                // zero.
                expireTime = TimeSpan.Parse(principal.Identity.Claims["expireTime"]);
            } else {
                expireTime = TimeSpan.Zero;
            }


            logger.Debug(string.Format("系统过期时间:{0:00} {1:00}:{2:00}:{3:00}"
                , expireTime.Days
                , expireTime.Hours
                , expireTime.Minutes
                , expireTime.Seconds
                ));

            #region 计算客户端与服务器时间差
            string strClientTimeInterval = principal.Identity.Claims["clientTimeInterval"];
            if (!string.IsNullOrEmpty(strClientTimeInterval)) {
                try {
                    // Same tick arithmetic as the client: 08:00:00 minus 36000000000 ticks gives
                    // 07:00:00. A non-numeric offset is logged and ignored.
                    expireTime = expireTime - TimeSpan.FromTicks(Convert.ToInt64(strClientTimeInterval));
                } catch (Exception e) {
                    logger.Error(string.Format("读取客户端与服务器时间间隔出现错误:{0}", e));
                }
            }

            logger.Debug(string.Format("客户端与服务器时间间隔:{0:00} {1:00}:{2:00}:{3:00}",
                        expireTime.Days,
                        expireTime.Hours,
                        expireTime.Minutes,
                        expireTime.Seconds));
            #endregion

            authContents.ExpireTime = expireTime;
            // The logged time is local now plus the stored span.
            logger.Debug(string.Format("用户 {0} 的Cookie过期时间为:{1:yyyy-MM-dd HH:mm:ss}", principal.Identity.UserName, DateTime.Now.Add(authContents.ExpireTime)));
        }
    }
}
