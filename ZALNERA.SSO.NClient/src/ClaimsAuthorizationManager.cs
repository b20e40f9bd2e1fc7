/*
 * Checks, for the current web request, that the sign-on token in the cookie is present, decrypts,
 * and grants this site's configured system code; otherwise it redirects to the login page and
 * returns false. IsAuthCookieAuthorize drives the path. IsExclusion first lets configured URLs
 * through, the token is then decrypted into query-string parameters, ConvertToSystemCodes turns
 * systemCodes into a dictionary, and the expiry is recomputed. On success it builds a
 * ClaimsPrincipal when the request has none, rewrites the cookie, and leaves the user name, system
 * codes, real name and password expiry in HttpContext.Items for later code in the same request.
 */
using ZALNERA.SSO.Claims;
using ZALNERA.SSO.Security;
using KeyGenerator = ZALNERA.SSO.Security.KeyGenerator;
using ZALNERA.SSO.Service;
using ZALNERA.SSO.Tokens;
using ZALNERA.SSO.Utility;
using ZALNERA.SSO.Utility.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Security.Cryptography.X509Certificates;

namespace ZALNERA.SSO.NClient
{
    internal class ClaimsAuthorizationManager
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(ClaimsAuthorizationManager));
        /// <summary>
        /// Read once from SSOSettings in the constructor; every check compares the token's grants
        /// against this code.
        /// </summary>
        string currentSystemCode;
        public ClaimsAuthorizationManager()
        {
            currentSystemCode = SSOSettings.Instance.SystemCode;
        }
        /// <summary>
        /// 验证cookie中身份证标和Token中身份凭证是否一致
        /// </summary>
        /// <returns></returns>
        public bool IsAuthCookieAuthorize()
        {
            var context = HttpContext.Current;
            var request = context.Request;
            var absoluteUri = request.Url.AbsoluteUri;
            // Excluded URLs return true before the cookie is read, so no principal and no Items
            // entries are set for them.
            if (IsExclusion(absoluteUri))
            {
                return true;
            }
            var cookieToken = HttpCookieHelper.GetAuthContentsFromCookie();
            if (cookieToken == null)
            {
                // Each failure path builds a new challenge with GeneratorCR1, Base64-encodes it,
                // and passes it to RedirectLogin with this system's code and the requested URL as
                // the return address.
                var auth_cr1 = GeneralConverter.ToBase64String(KeyGenerator.BytesGenerator.GeneratorCR1());
                logger.Info("Cooike 中的 AuthContents 为空");
                HttpResponseExtensions.RedirectLogin(auth_cr1, SSOSettings.Instance.SystemCode, absoluteUri);
                return false;
            }
            // The default token is accepted as it is, skipping decryption, the grant check, the
            // principal and the Items entries.
            if (cookieToken.Equals(AuthContents.DefaultAuthContent))//默认加密项直接登陆
                return true;
            var tokenFacade = new AuthTokenFacade();
            // The token's AuthNum is passed along for decryption. An empty result counts as
            // failure and is logged with that AuthNum.
            var decryptToken = tokenFacade.Decrypt(cookieToken, cookieToken.AuthNum);
            if (string.IsNullOrEmpty(decryptToken))
            {
                logger.Error(string.Format("解密加密令牌出现错误：\r\nAuthNum:{0}",
                    cookieToken.AuthNum));
                var auth_cr1 = GeneralConverter.ToBase64String(KeyGenerator.BytesGenerator.GeneratorCR1());
                HttpResponseExtensions.RedirectLogin(auth_cr1, SSOSettings.Instance.SystemCode, absoluteUri);
                return false;
            }
            // The decrypted text is parsed as query-string parameters, and every value read below
            // comes from this collection.
            var paras = QueryStringHelper.FromUrl(decryptToken);
            var systemCode = paras["systemCodes"];
            var realName = paras["realName"];
            // Redirects here only when both the token's list and the configured code are empty. An
            // empty token list with a configured code falls through to the grant check, which then
            // fails on the empty dictionary.
            if (string.IsNullOrEmpty(systemCode) && string.IsNullOrEmpty(currentSystemCode))
            {
                logger.Debug("systemCodes 为空");
                var auth_cr1 = GeneralConverter.ToBase64String(KeyGenerator.BytesGenerator.GeneratorCR1());
                HttpResponseExtensions.RedirectLogin(auth_cr1, SSOSettings.Instance.SystemCode, absoluteUri);
                return false;
            }
            logger.Debug("授权的系统代码：" + systemCode);
            var systemCodes = ConvertToSystemCodes(systemCode);
            // The configured code must be a key of the parsed grants. A miss redirects to login
            // with a no-permission message.
            if (!systemCodes.ContainsKey(currentSystemCode))//目的：判断当前访问系统是否在授权列表中。
            {
                logger.Debug("您没有访问该系统的权限:" + currentSystemCode);
                var gotoUrl = HttpContext.Current.Request.Url.AbsoluteUri;
                var auth_cr1 = GeneralConverter.ToBase64String(KeyGenerator.BytesGenerator.GeneratorCR1());
                HttpResponseExtensions.RedirectLogin(auth_cr1, SSOSettings.Instance.SystemCode, gotoUrl, "您没有访问该系统的权限");
                return false;
            }
            // A present expireTime is read with TimeSpan.Parse, which throws on text it cannot
            // parse; a missing value leaves zero.
            TimeSpan systemExpireTime = TimeSpan.Zero;
            //从Cookie中还原过期时间
            if (!string.IsNullOrEmpty(paras["expireTime"]))
                systemExpireTime = TimeSpan.Parse(paras["expireTime"]);
            else
                systemExpireTime = TimeSpan.Zero;
            logger.Debug(string.Format("系统过期时间:{0:00} {1:00}:{2:00}:{3:00}", systemExpireTime.Days, systemExpireTime.Hours, systemExpireTime.Minutes, systemExpireTime.Seconds));
            //时间调校，设置客户端和服务器的时间间隔作为调校因子
            var clientTimeInterval = paras["clientTimeInterval"];
            if (!string.IsNullOrEmpty(clientTimeInterval))
            {
                try
                {
                    // Subtracts the client-to-server offset, given in ticks. For example,
                    // expireTime 08:00:00 with clientTimeInterval 36000000000 (one hour) gives
                    // 07:00:00, and a negative offset lengthens the span. A non-numeric offset is
                    // logged and the expiry stays unadjusted.
                    systemExpireTime = systemExpireTime - TimeSpan.FromTicks(Convert.ToInt64(clientTimeInterval));
                }
                catch (Exception ex)
                {
                    logger.Error(string.Format("读取客户端与服务器时间间隔出现错误:{0}", ex));
                }
            }
            logger.Debug(string.Format("客户端与服务器时间间隔:{0:00} {1:00}:{2:00}:{3:00}", systemExpireTime.Days, systemExpireTime.Hours, systemExpireTime.Minutes, systemExpireTime.Seconds));
            //重置当前时间 
            cookieToken.ExpireTime = systemExpireTime;
            // The logged expiry is local now plus the adjusted span just stored on the token.
            logger.Debug(string.Format("用户 {0} 的Cookie过期时间为:{1:yyyy-MM-dd HH:mm:ss}", paras["logonUserID"], DateTime.Now.Add(cookieToken.ExpireTime)));
            var logonUserId = paras["logonUserID"];
            // A token without logonUserID is rejected, even though its system grant has already
            // passed.
            if (string.IsNullOrEmpty(logonUserId))
            {
                logger.Debug("logonUserID 不存在");
                var auth_cr1 = GeneralConverter.ToBase64String(KeyGenerator.BytesGenerator.GeneratorCR1());
                HttpResponseExtensions.RedirectLogin(auth_cr1, SSOSettings.Instance.SystemCode, absoluteUri);
                return false;
            }
            // A principal is built only when the request has none, or has one that is not an
            // IClaimsPrincipal. An existing IClaimsPrincipal is kept without being compared
            // against this token.
            if (HttpContext.Current.User == null || !typeof(IClaimsPrincipal).IsInstanceOfType(HttpContext.Current.User))
            {
                logger.Debug("重新设置用户");
                //初始系统用户
                var identity = new ClaimsIdentity()
                {
                    UserName = logonUserId
                };
                // Every token parameter, including logonUserID and systemCodes, becomes a claim
                // with the same name and value.
                foreach (var key in paras.AllKeys)
                {
                    identity.Claims.Add(new Claim()
                    {
                        ClaimName = key,
                        Value = paras[key]
                    });
                }
                if (!string.IsNullOrEmpty(paras["passwordExpireDays"]))
                {
                    // Convert.ToInt32 throws on a non-numeric passwordExpireDays; the same
                    // conversion is repeated for Items below.
                    identity.PasswordExpireDays = Convert.ToInt32(paras["passwordExpireDays"]);
                }
                ClaimsPrincipal claimsPrincipal = new ClaimsPrincipal(identity);

                HttpContext.Current.User = claimsPrincipal;
                // Setting both HttpContext.User and Thread.CurrentPrincipal lets code that reads
                // either one see the same principal.
                Thread.CurrentPrincipal = claimsPrincipal;
            }
            else
            {
                logger.Debug("检测类型为 IClaimsPrincipal 不作处理");
            }
            // Items.Add throws if the key is already present, so this point may be reached at most
            // once per request.
            HttpContext.Current.Items.Add("ZALNERA_SSO_UserName", logonUserId);
            // Writes the token, now carrying the recalculated ExpireTime, back through
            // HttpCookieHelper.
            HttpCookieHelper.SetCurrentDomainCookie(cookieToken);

            // Stores the raw systemCodes string from the token, not the parsed dictionary.
            context.Items["systemCodes"] = systemCode;
            // realName is URL-decoded as UTF-8 before it is stored.
            context.Items["realName"] = HttpUtility.UrlDecode(realName, System.Text.Encoding.UTF8);
            if (!string.IsNullOrEmpty(paras["passwordExpireDays"]))
            {
                context.Items["passwordExpireDays"] = Convert.ToInt32(paras["passwordExpireDays"]);
            }
            return true;
        }
        /// <summary>
        /// 排除例外的URL
        /// </summary>
        /// <param name="absoluteUri"></param>
        /// <returns></returns>
        private bool IsExclusion(string absoluteUri)
        {
            if (absoluteUri.IndexOf("?") != -1)
            {
                absoluteUri = absoluteUri.Substring(0, absoluteUri.IndexOf("?"));
            }
            //先检查是否为要登陆的文件
            if (!string.IsNullOrEmpty(SSOSettings.Instance.AuthorizationIncludeFileExtension))
            {
                // When an include-extension pattern is set, only matching URLs need sign-on, minus
                // those matching the exclude-file or exclude-path pattern. Non-matching URLs are
                // excluded, and the include-paths pattern is never consulted.
                if (System.Text.RegularExpressions.Regex.IsMatch(absoluteUri, SSOSettings.Instance.AuthorizationIncludeFileExtension, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    if (!string.IsNullOrEmpty(SSOSettings.Instance.AuthorizationExcludeFiles))
                    {
                        //需要登陆的文件中排除部分文件不登陆
                        if (System.Text.RegularExpressions.Regex.IsMatch(absoluteUri, SSOSettings.Instance.AuthorizationExcludeFiles, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        {
                            logger.Debug(string.Format("排除文件 {0}（如有问题检查Setting.xml文件，ExcludeFilePath\\Files参数）", absoluteUri));
                            return true;
                        }
                    }
                    if (!string.IsNullOrEmpty(SSOSettings.Instance.AuthorizationExcludePaths))
                    {
                        //需要登陆的文件中排除部分部分不登陆
                        if (System.Text.RegularExpressions.Regex.IsMatch(absoluteUri, SSOSettings.Instance.AuthorizationExcludePaths, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        {
                            logger.Debug(string.Format("排除路径 {0}(如有问题检查Setting.xml文件，ExcludeFilePath\\Paths参数)", absoluteUri));
                            return true;
                        }
                    }
                    return false;
                }
                else
                {
                    return true;
                }
            }
            //而后检查是否为要登陆的路径
            if (!string.IsNullOrEmpty(SSOSettings.Instance.AuthorizationIncludePaths))
            {
                // Reached only when no extension pattern is set. A URL matching include-paths
                // needs sign-on; everything else is excluded, including every URL when neither
                // include pattern is set.
                if (System.Text.RegularExpressions.Regex.IsMatch(absoluteUri, SSOSettings.Instance.AuthorizationIncludePaths, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// 将系统代码字符串转化为系统代码对象字典
        /// </summary>
        /// <param name="strSystemCode"></param>
        /// <returns></returns>
        private Dictionary<string, SystemCodeInfo> ConvertToSystemCodes(string strSystemCode)
        {
            var dic = new Dictionary<string, SystemCodeInfo>();
            if (!string.IsNullOrEmpty(strSystemCode))
            {
                var codes = strSystemCode.Split(';');
                foreach (var codeStr in codes)
                {
                    //代码对象由：Code/Name/Display/OrderIndex/Url
                    if (!string.IsNullOrEmpty(codeStr) && codeStr.IndexOf(',') > -1)
                    {
                        var code = codeStr.Split(',');
                        // Entries with no comma, fewer than three fields or an empty code are
                        // skipped. A repeated code makes Dictionary.Add throw, and a non-numeric
                        // fourth field makes Convert.ToInt32 throw.
                        if (code.Length > 2 && !string.IsNullOrEmpty(code[0]))
                        {
                            dic.Add(code[0], new SystemCodeInfo()
                            {
                                SystemCode = code[0],
                                Name = code[1],
                                Display = code[2] == "1" ? true : false,
                                OrderIndex = code.Length > 3 ? Convert.ToInt32(code[3]) : 0,
                                SystemURL = code.Length > 4 ? code[4] : string.Empty
                            });
                        }
                    }
                }
            }
            return dic;
        }
    }
}
