/*
 * Decides whether the current web request may proceed, using an encrypted authorization token read
 * from a cookie and a per-session cache of re-encrypted tokens. IsAuthCookieAuthorize first lets
 * through URLs that IsExclusion skips. Otherwise it looks up the session's cached token, and only
 * on a cache miss does it decrypt the cookie token, check the allowed system codes and the
 * 30-minute idle limit, and store a refreshed token. On every allowed request it writes the cached
 * or new token back as a cookie.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;
using ZALNERA.SSO.Claims;
using ZALNERA.SSO.Security;
using ZALNERA.SSO.Service;
using ZALNERA.SSO.Utility;
using System.Security.Cryptography;
using ZALNERA.SSO.Tokens;
using ZALNERA.SSO.Utility.Logging;
using System.Security.Cryptography.X509Certificates;

namespace ZALNERA.SSO.NClient
{
    internal class ClaimsAuthorizationManager_UserCache
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(UserCacheManager));

        /// <summary>
        /// Read once from SSOSettings in the constructor and compared against the token's
        /// systemCodes list.
        /// </summary>
        string currentSystemCode;

        public ClaimsAuthorizationManager_UserCache()
        {
            currentSystemCode = SSOSettings.Instance.SystemCode;
        }

        public bool IsAuthCookieAuthorize()
        {
            var context = HttpContext.Current;
            var request = context.Request;
            var absoluteUri = request.Url.AbsoluteUri;
            if (IsExclusion(absoluteUri))
            {
                return true;
            }
            var cookieToken = HttpCookieHelper.GetAuthContentsFromCookie();
            if (cookieToken == null)
            {
                HttpResponseExtensions.RedirectError("您没有访问该系统的权限", ErrorCode.ERR_AUTHORIZATION, absoluteUri);
                return false;
            }
            // The cache key falls back to the ASP.NET_SessionId cookie and then to the token's
            // AuthNum when no session state is available.
            var sessionId = context.Session == null
                ? (context.Request.Cookies["ASP.NET_SessionId"]?.Value ?? cookieToken.AuthNum)
                : context.Session.SessionID;
            var userCache = UserCacheManager.Get(sessionId);
            // A cache hit skips every check below, including the timeout, so the cached token is
            // written back as-is.
            if (userCache == null)
            {
                var tokenFacade = new AuthTokenFacade();
                var decryptToken = tokenFacade.Decrypt(cookieToken, cookieToken.AuthNum);
                var paras = QueryStringHelper.FromUrl(decryptToken);
                var systemCode = paras["systemCodes"];
                if (string.IsNullOrEmpty(systemCode) && string.IsNullOrEmpty(currentSystemCode))
                {
                    var gotoUrl = HttpContext.Current.Request.Url.AbsoluteUri;
                    HttpResponseExtensions.RedirectError("您没有访问该系统的权限", ErrorCode.ERR_NOSYSTEM, gotoUrl);
                    return false;
                }
                // systemCodes is a ';'-separated list, so "A;B" admits currentSystemCode "B". An
                // empty systemCodes becomes [""], which admits only an empty currentSystemCode.
                var systemlist = new List<string>((systemCode ?? string.Empty).Split(';'));
                if (!systemlist.Contains(currentSystemCode))
                {
                    HttpResponseExtensions.RedirectError("您没有访问该系统的权限", ErrorCode.ERR_NOSYSTEM, "");
                    return false;
                }
                // With no lastAccessTime, the value is set to now, so the timeout check below
                // always passes.
                if (paras["lastAccessTime"] == null)
                {
                    paras["lastAccessTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }
                var oldTime = DateTime.Parse(paras["lastAccessTime"]);
                logger.Info(string.Format("访问时间:{0} 当前时间:{1}", oldTime, DateTime.Now));
                // For example, a last access at 10:00 and a current time of 10:31 gives 10:30 <
                // 10:31, which counts as a timeout.
                if (oldTime.Add(TimeSpan.FromMinutes(30)) < DateTime.Now)//时间超时
                {
                    HttpResponseExtensions.RedirectError("您访问系统时间超时，请重新登陆", ErrorCode.ERR_TIMEOUT, absoluteUri);
                    return false;
                }
                // The timestamp is refreshed before re-encrypting, so the cached token records
                // this access time.
                paras["lastAccessTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var authUrl = QueryStringHelper.MakeUrl(paras);
                userCache = tokenFacade.Encrypt(authUrl, cookieToken.AuthNum);

                UserCacheManager.Add(sessionId, userCache);
                UserCacheManager.GetUserEntity(sessionId).TokenParameters = paras;
            }
            HttpCookieHelper.SetCurrentDomainCookie(userCache);
            return true;
        }

        /// <summary>
        /// Returns true when the URL needs no authorization. With an empty include pattern, every
        /// URL is checked. A URL that doesn't match the include pattern is skipped. A matching URL
        /// is skipped only if it also matches the exclude-files or exclude-paths pattern.
        /// </summary>
        private bool IsExclusion(string absoluteUri)
        {
            // The query string is removed so the patterns test only the scheme, host and path.
            if (absoluteUri.IndexOf("?") != -1)
            {
                absoluteUri = absoluteUri.Substring(0, absoluteUri.IndexOf("?"));
            }
            if (!string.IsNullOrEmpty(SSOSettings.Instance.AuthorizationIncludeFileExtension))
            {
                if (System.Text.RegularExpressions.Regex.IsMatch(absoluteUri, SSOSettings.Instance.AuthorizationIncludeFileExtension, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    if (!string.IsNullOrEmpty(SSOSettings.Instance.AuthorizationExcludeFiles))
                    {
                        if (System.Text.RegularExpressions.Regex.IsMatch(absoluteUri, SSOSettings.Instance.AuthorizationExcludeFiles, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        {
                            return true;
                        }
                    }

                    if (!string.IsNullOrEmpty(SSOSettings.Instance.AuthorizationExcludePaths))
                    {
                        if (System.Text.RegularExpressions.Regex.IsMatch(absoluteUri, SSOSettings.Instance.AuthorizationExcludePaths, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                        {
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
            else
            {
                return false;
            }
        }
    }
}
