/*
 * Helper for ClaimsPrincipalHttpModule. It decides whether a request carries the three
 * authentication cookies. It also decides whether a URL is exempt from SSO checks, using three
 * configured regular expressions. The exemption test sees only the URL without its query string.
 * AuthorizationIncludeFileExtension selects the URLs that still need checking.
 */
using System;
using System.Web;
using ZALNERA.SSO.Security;
using ZALNERA.SSO.Utility;
using ZALNERA.SSO.Utility.Logging;
using System.Text.RegularExpressions;

namespace ZALNERA.SSO.NClient
{
    /// <summary>
    /// 声明身份管理器
    /// </summary>
    internal class ClaimsPrincipalManager
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(ClaimsPrincipalManager));

        /// <summary>
        /// 检查Cookie是否存在
        /// </summary>
        /// <returns></returns>
        public bool IsAuthCookieExists()
        {
            HttpContext context = HttpContext.Current;
            // All three cookies must be present. If any one is missing, the result is false and
            // the module redirects to login.
            if (context.Request.Cookies["AuthUser_AuthNum"] != null &&
                context.Request.Cookies["AuthUser_AuthToken"] != null &&
                 context.Request.Cookies["AuthUser_AuthMAC"] != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 是否退出操作 或 无需要验证的页面路径
        /// </summary>
        /// <returns></returns>
        public bool IsLogoutOrGoto()
        {
            // Always returns false.
            return false;
        }
        /// <summary>
        /// 安全退出
        /// </summary>
        private void CurrentLogout()
        {
            // Ends the session and clears the forms-authentication ticket. It is private and
            // nothing in this class calls it.
            HttpContext context = HttpContext.Current;
            context.Session.Abandon();
            System.Web.Security.FormsAuthentication.SignOut();
        }

        /// <summary>
        /// 根据配置判断是否需要验证
        /// </summary>
        /// <param name="absoluteUri"></param>
        /// <returns></returns>
        public bool IsExclusion(string absoluteUri)
        {
            //去掉参数
            if (absoluteUri.IndexOf("?") != -1)
            {
                // Query strings are cut off first, so a URL ending in "a.aspx?x=1" is tested as
                // one ending in "a.aspx".
                absoluteUri = absoluteUri.Substring(0, absoluteUri.IndexOf("?"));
            }


            // 判断是否为图片，样式，脚本文件

            if (!String.IsNullOrEmpty(SSOSettings.Instance.AuthorizationIncludeFileExtension))
            {
                // When the include pattern is empty, the method returns false and every URL is
                // checked. A URL that does not match it is exempt. A matching URL is exempt only
                // if it also matches the excluded-files or excluded-paths pattern.
                if (System.Text.RegularExpressions.Regex.IsMatch(absoluteUri,
                    SSOSettings.Instance.AuthorizationIncludeFileExtension, RegexOptions.IgnoreCase))
                {

                    // 排除文件
                    if (!String.IsNullOrEmpty(SSOSettings.Instance.AuthorizationExcludeFiles))
                    {
                        if (System.Text.RegularExpressions.Regex.IsMatch(absoluteUri,
                            SSOSettings.Instance.AuthorizationExcludeFiles,
                            RegexOptions.IgnoreCase))
                        {
                            return true;
                        }
                    }

                    // 排除目录
                    if (!String.IsNullOrEmpty(SSOSettings.Instance.AuthorizationExcludePaths))
                    {
                        if (System.Text.RegularExpressions.Regex.IsMatch(absoluteUri,
                            SSOSettings.Instance.AuthorizationExcludePaths,
                            RegexOptions.IgnoreCase))
                        {
                            return true;
                        }
                    }

                    //以上两者都不符合
                    return false;
                }
                else
                {
                    // 虽然是图片，样式，脚本文件但不需要授权的文件类型
                    return true;
                }
            }

          
            return false;
        }
    }

 
}
