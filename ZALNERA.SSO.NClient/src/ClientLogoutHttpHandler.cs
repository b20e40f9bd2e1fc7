/*
 * Logs the user out. It ends the session and the forms-authentication sign-in, then asks the
 * browser to drop every cookie it sent. It writes no body.
 */
using System;
using System.Web;
using System.Web.SessionState;
using ZALNERA.SSO.Utility.Logging;

namespace ZALNERA.SSO.NClient
{
    public class ClientLogoutHttpHandler : IHttpHandler, IRequiresSessionState
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof (ClaimsPrincipalManager));

        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            logger.Debug("执行退出");
            CurrentLogout();
            HttpCookie cookie, tempCookie;
            string tempCookieName;
            // The count is taken from the request cookies. Each replacement cookie goes into the
            // separate response collection, so the loop bound stays fixed.
            int tempLimit = context.Request.Cookies.Count;
            for (int i = 0; i < tempLimit; i++)
            {
                tempCookieName = context.Request.Cookies[i].Name;
                cookie = new HttpCookie(tempCookieName);
                // The new cookie has only the name and an empty value. An expiry one day in the
                // past tells the browser to delete it.
                cookie.Expires = DateTime.Now.AddDays(-1);
                context.Response.Cookies.Add(cookie);
            }          
        }

        /// <summary>
        /// 安全退出
        /// </summary>
        private void CurrentLogout()
        {
            //在刷新页面的时候不会清除Session等信息，因为刷新页面的时候，Session还存在。导致页面还能频繁刷新
            if (HttpContext.Current.Session != null)
            {
                HttpContext.Current.Session.Abandon();
            }
            System.Web.Security.FormsAuthentication.SignOut();   
           
        }
    }
}
