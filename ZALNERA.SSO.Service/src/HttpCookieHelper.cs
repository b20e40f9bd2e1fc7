/*
 * Writes, reads and clears the SSO authentication cookies for the current HTTP request. Each
 * writer walks the configured SSOSettings.CookieDomains and acts only on the first domain whose
 * regex matches the request host, then stops. If no domain matches, nothing is written at all. The
 * cookies share the "AuthUser_" names, so SetCurrentDomainCookie, GetAuthContentsFromCookie and
 * ClearCurrentAuthCooike must stay in step on names and domains. The P3P header is added only when
 * a domain matched and a P3P value is configured.
 */
using System;
using System.Web;
using ZALNERA.SSO.Security;
using ZALNERA.SSO.Utility;

namespace ZALNERA.SSO.Service
{
    public static class HttpCookieHelper
    {
        public static void SetCurrentDomainCookie(AuthContents authContents)
        {
            HttpContext context = HttpContext.Current;
            string host = context.Request.Url.Host;

            // The order of CookieDomains decides which domain wins when several regexes match the
            // host, because the loop breaks after the first match.
            foreach (string name in SSOSettings.Instance.CookieDomains.Keys)
            {
                CookieDomain domain = SSOSettings.Instance.CookieDomains[name];
                if (RegexUtils.ContainsRegex(host, domain.Regex))
                {
                    AddP3PHeader(context);

                    HttpCookie loginIdCookie = new HttpCookie("AuthUser_LoginId", authContents.LoginId);
                    loginIdCookie.Domain = domain.Name;
                    loginIdCookie.Path = "/";

                    // A zero ExpireTime leaves Expires unset, so each cookie becomes a
                    // browser-session cookie. The same rule is repeated for all four cookies so
                    // that they expire together.
                    if (authContents.ExpireTime != TimeSpan.Zero)
                    {
                        loginIdCookie.Expires = DateTime.Now.Add(authContents.ExpireTime);
                    }
                    context.Response.AppendCookie(loginIdCookie);

                    HttpCookie authNumCookie = new HttpCookie("AuthUser_AuthNum", authContents.AuthNum);
                    authNumCookie.Domain = domain.Name;
                    authNumCookie.Path = "/";

                    if (authContents.ExpireTime != TimeSpan.Zero)
                    {
                        authNumCookie.Expires = DateTime.Now.Add(authContents.ExpireTime);
                    }
                    context.Response.AppendCookie(authNumCookie);

                    HttpCookie authTokenCookie = new HttpCookie("AuthUser_AuthToken", authContents.AuthToken);
                    authTokenCookie.Domain = domain.Name;
                    authTokenCookie.Path = "/";

                    if (authContents.ExpireTime != TimeSpan.Zero)
                    {
                        authTokenCookie.Expires = DateTime.Now.Add(authContents.ExpireTime);
                    }
                    context.Response.AppendCookie(authTokenCookie);

                    HttpCookie authMACCookie = new HttpCookie("AuthUser_AuthMAC", authContents.AuthMAC);
                    authMACCookie.Domain = domain.Name;
                    authMACCookie.Path = "/";

                    if (authContents.ExpireTime != TimeSpan.Zero)
                    {
                        authMACCookie.Expires = DateTime.Now.Add(authContents.ExpireTime);
                    }
                    context.Response.AppendCookie(authMACCookie);

                    // Without this break, a second matching domain would append a duplicate set of
                    // cookies for a different Domain.
                    break;
                }
            }
        }
        public static void SetPasswordExpireDaysCookie(AuthContents authContents)
        {
            HttpContext context = HttpContext.Current;
            string host = context.Request.Url.Host;
            foreach (string name in SSOSettings.Instance.CookieDomains.Keys)
            {
                CookieDomain domain = SSOSettings.Instance.CookieDomains[name];
                if (RegexUtils.ContainsRegex(host, domain.Regex))
                {
                    AddP3PHeader(context);
                    //标记密码超过天数
                    int day = authContents.PasswordExpireDays;

                    // Days beyond the configured warning window are written as -1, so a client
                    // sees a real count only when it should warn. Example: a window of 7 turns 20
                    // into -1, while 3 is written as "3"; a never-expires value of -1 passes
                    // through unchanged.
                    if (day > SSOSettings.Instance.ActiveDirectorySettings.PasswordWarnExpireDays)
                    {
                        day = -1;
                    }
                    HttpCookie pwdExpiredCookie = new HttpCookie("AuthUser_PasswordExpireDays", day.ToString());
                    pwdExpiredCookie.Domain = domain.Name;
                    pwdExpiredCookie.Path = "/";
                    // This cookie has a fixed one-day lifetime, independent of the auth cookies'
                    // ExpireTime.
                    pwdExpiredCookie.Expires = DateTime.Now.AddDays(1);
                    context.Response.AppendCookie(pwdExpiredCookie);
                    break;
                }
            }
           
        }
        /// <summary>
        /// 添加p3p头
        /// </summary>
        /// <param name="context">Http请求</param>
        private static void AddP3PHeader(HttpContext context)
        {
            if (!string.IsNullOrEmpty(SSOSettings.Instance.CookieDomainP3P))
            {
                context.Response.AddHeader("P3P", SSOSettings.Instance.CookieDomainP3P);
            }
        }

        /// <summary>
        /// 添加缓存控制头
        /// </summary>
        /// <param name="context">The context.</param>
        private static void AddCacheControlHeader(HttpContext context)
        {
            // Expiring the response now and marking it no-cache keeps a cached logout response
            // from being served again.
            context.Response.Cache.SetExpires(DateTime.Now);
            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
        }

        /// <summary>
        /// 从Cookie中得到验证信息项
        /// </summary>
        /// <returns></returns>
        public static AuthContents GetAuthContentsFromCookie()
        {
            HttpContext context = HttpContext.Current;
            AuthContents authContents = null;
            // AuthNum, AuthToken and AuthMAC must all be present, or the method returns null.
            // LoginId is optional and becomes an empty string when absent, which keeps the later
            // Length checks free of nulls.
            if (context.Request.Cookies["AuthUser_AuthNum"] != null
                && context.Request.Cookies["AuthUser_AuthToken"] != null && context.Request.Cookies["AuthUser_AuthMAC"] != null)
            {
                authContents = new AuthContents()
                {
                    LoginId = context.Request.Cookies["AuthUser_LoginId"] == null ? string.Empty : context.Request.Cookies["AuthUser_LoginId"].Value,
                    AuthNum = context.Request.Cookies["AuthUser_AuthNum"].Value,
                    AuthToken = context.Request.Cookies["AuthUser_AuthToken"].Value,
                    AuthMAC = context.Request.Cookies["AuthUser_AuthMAC"].Value,
                    ExpireTime = TimeSpan.Zero
                };
            }
            if (authContents != null)
            {
                // Strips one pair of surrounding double quotes, which cookie values can carry. The
                // Length > 2 test leaves a value of exactly two quote characters unchanged instead
                // of turning it into an empty string.
                if (authContents.LoginId.Length > 2 && authContents.LoginId.StartsWith("\"") && authContents.LoginId.EndsWith("\""))
                {
                    authContents.LoginId = authContents.LoginId.Substring(1, authContents.LoginId.Length - 2);
                }

                if (authContents.AuthNum.Length > 2 && authContents.AuthNum.StartsWith("\"") && authContents.AuthNum.EndsWith("\""))
                {
                    authContents.AuthNum = authContents.AuthNum.Substring(1, authContents.AuthNum.Length - 2);
                }

                if (authContents.AuthToken.Length > 2 && authContents.AuthToken.StartsWith("\"") && authContents.AuthToken.EndsWith("\""))
                {
                    authContents.AuthToken = authContents.AuthToken.Substring(1, authContents.AuthToken.Length - 2);
                }

                if (authContents.AuthMAC.Length > 2 && authContents.AuthMAC.StartsWith("\"") && authContents.AuthMAC.EndsWith("\""))
                {
                    authContents.AuthMAC = authContents.AuthMAC.Substring(1, authContents.AuthMAC.Length - 2);
                }
            }
            
            return authContents;
        }


        /// <summary>
        /// Overwrites each auth cookie and the displayPwdExpiredTip cookie with an empty value
        /// dated one day in the past, so the browser drops them. Only the first matching domain is
        /// cleared, the same one SetCurrentDomainCookie writes to.
        /// </summary>
        public static void ClearCurrentAuthCooike()
        {
            HttpContext context = HttpContext.Current;
            string host = context.Request.Url.Host;
            foreach (string name in SSOSettings.Instance.CookieDomains.Keys)
            {
                CookieDomain domain = SSOSettings.Instance.CookieDomains[name];
                if (RegexUtils.ContainsRegex(host, domain.Regex))
                {
                    AddP3PHeader(context);
                    AddCacheControlHeader(context);

                    HttpCookie loginIdCookie = new HttpCookie("AuthUser_LoginId", "");
                    loginIdCookie.Values.Clear();
                    loginIdCookie.Domain = domain.Name;
                    loginIdCookie.Expires = DateTime.Now.AddDays(-1D);
                    context.Response.AppendCookie(loginIdCookie);

                    HttpCookie authNumCookie = new HttpCookie("AuthUser_AuthNum", "");
                    authNumCookie.Values.Clear();
                    authNumCookie.Domain = domain.Name;
                    authNumCookie.Expires = DateTime.Now.AddDays(-1D);
                    context.Response.AppendCookie(authNumCookie);

                    HttpCookie authTokenCookie = new HttpCookie("AuthUser_AuthToken", "");
                    authTokenCookie.Values.Clear();
                    authTokenCookie.Domain = domain.Name;
                    authTokenCookie.Expires = DateTime.Now.AddDays(-1D);
                    context.Response.AppendCookie(authTokenCookie);

                    HttpCookie authMACCookie = new HttpCookie("AuthUser_AuthMAC", "");
                    authMACCookie.Values.Clear();
                    authMACCookie.Domain = domain.Name;
                    authMACCookie.Expires = DateTime.Now.AddDays(-1D);
                    context.Response.AppendCookie(authMACCookie);

                    //清空当前登录时由notifydomianre.aspx中设置的Cookie
                    HttpCookie displayPwdExpiredTip = new HttpCookie("displayPwdExpiredTip", "");
                    displayPwdExpiredTip.Values.Clear();
                    displayPwdExpiredTip.Domain = domain.Name;
                    displayPwdExpiredTip.Expires = DateTime.Now.AddDays(-1D);
                    context.Response.AppendCookie(displayPwdExpiredTip);
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the first configured domain whose regex matches the URI host, or null for a null
        /// URI or when nothing matches.
        /// </summary>
        public static CookieDomain GetCookieDomain(Uri uri)
        {

            if (uri == null)
                return null;

            foreach (var domain in SSOSettings.Instance.CookieDomains)
            {
                if (RegexUtils.ContainsRegex(uri.Host, domain.Value.Regex))
                {
                    return domain.Value;
                }
            }
            return null;
        }
        
    }
}
