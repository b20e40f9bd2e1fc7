/*
 * Builds the redirects the sign-on client sends: to the login page of the request's cookie domain,
 * to the configured error page, or to the configured tip page. It also provides a helper that
 * strips an explicit port from a URL. Query strings are assembled from NameValueCollections
 * through QueryStringHelper.MakeUrl.
 */
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Web;
using ZALNERA.SSO.Service;

namespace ZALNERA.SSO.Utility
{
    /// <summary>
    /// 错误代码
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// RedirectError sends the member name itself, such as ERR_TIMEOUT, as the code parameter.
        /// </summary>
        ERR_AUTHORIZATION,
        ERR_NOSYSTEM,
        ERR_TIMEOUT
    }

    /// <summary>
    /// 单点登录客户端的重定向
    /// </summary>
    public static class HttpResponseExtensions
    {
        /// <summary>
        /// 重定向到当前请求所在Cookie域的登录页
        /// </summary>
        /// <param name="challenge">客户端随机数（Base64）</param>
        /// <param name="systemCode">当前系统代码</param>
        /// <param name="returnUrl">登录后返回的地址</param>
        /// <param name="message">提示信息</param>
        public static void RedirectLogin(string challenge, string systemCode, string returnUrl, string message = null)
        {
            HttpContext context = HttpContext.Current;
            // The login URL is chosen per request, from the cookie domain that HttpCookieHelper
            // matches to the request URL.
            CookieDomain domain = HttpCookieHelper.GetCookieDomain(context.Request.Url);
            var query = new NameValueCollection { { "challenge", challenge }, { "systemCode", systemCode }, { "ReturnUrl", returnUrl } };
            if (!string.IsNullOrEmpty(message))
            {
                // message is added only when it is non-empty, so ordinary redirects carry just
                // challenge, systemCode and ReturnUrl.
                query["message"] = message;
            }
            context.Response.Redirect(domain.LoginUrl + "?" + QueryStringHelper.MakeUrl(query));
        }

        /// <summary>
        /// 重定向到 Setting.xml 的 ErrorUrl 错误页
        /// </summary>
        public static void RedirectError(string message, ErrorCode errorCode, string url)
        {
            var query = new NameValueCollection { { "message", message }, { "code", errorCode.ToString() }, { "ReturnUrl", url } };
            HttpContext.Current.Response.Redirect(SSOSettings.Instance.Value("ErrorUrl") + "?" + QueryStringHelper.MakeUrl(query));
        }

        /// <summary>
        /// 系统被禁用时，重定向到 Setting.xml 的 TipUrl 提示页
        /// </summary>
        public static void RedirectTipUrl()
        {
            HttpContext.Current.Response.Redirect(SSOSettings.Instance.Value("TipUrl"));
        }

        /// <summary>
        /// 去掉URL中的端口
        /// </summary>
        public static string ReplaceUrlPort(this string url)
        {
            return Regex.Replace(url, @"^(\w+://[^/:?#]+):\d+", "$1");
        }
    }
}
