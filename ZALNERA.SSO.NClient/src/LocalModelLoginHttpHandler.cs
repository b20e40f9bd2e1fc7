/*
 * Handles the local-mode login form. The posted user name and password go to
 * ValidateUserByLocalModel; success stores the user name in session and redirects, and failure
 * writes the returned message as plain text.
 */
using System.Web;
using System.Web.SessionState;
using ZALNERA.SSO.Service;
using ZALNERA.SSO.Utility;

namespace ZALNERA.SSO.NClient
{
    /// <summary>
    /// 本地模式的登录：接收 LocalModelPage/html/Login.html 的表单，验证通过后记下会话中的用户并返回 ReturnUrl
    /// </summary>
    public class LocalModelLoginHttpHandler : IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// True because the handler keeps no per-request state in fields.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            string userName = context.Request.Form["UserName"];
            string message;
            if (SecurityTokenService.ValidateUserByLocalModel(userName, context.Request.Form["Password"], out message))
            {
                // IRequiresSessionState is what makes context.Session available here. The key is
                // the same one the cookie check puts in HttpContext.Items.
                context.Session["ZALNERA_SSO_UserName"] = userName;
                string returnUrl = context.Request.Form["ReturnUrl"];
                // An empty ReturnUrl falls back to DefaultPageLocalModel from settings.
                context.Response.Redirect(string.IsNullOrEmpty(returnUrl) ? SSOSettings.Instance.DefaultPageLocalModel : returnUrl);
            }
            else
            {
                context.Response.ContentType = "text/plain";
                context.Response.Write(message);
            }
        }
    }
}
