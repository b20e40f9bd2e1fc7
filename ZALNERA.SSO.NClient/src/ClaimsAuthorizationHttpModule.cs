/*
 * Adds single sign-on data to pages after the request has been authenticated. On
 * AuthenticateRequest, outside local mode, it asks a ClaimsAuthorizationManager whether the auth
 * cookie authorizes the request. On PreRequestHandlerExecute it finds the configured cookie domain
 * whose pattern matches the request host and takes the host of that domain's login URL. For Web
 * Forms pages it registers one startup script that declares JavaScript variables from values that
 * earlier pipeline code left in HttpContext.Items. For any other handler it stores only the login
 * host in Items. Every exception is logged at debug level and swallowed, so a failure never stops
 * the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Claims;
using System.Web;
using System.Web.SessionState;
using ZALNERA.SSO.Utility;
using ZALNERA.SSO.Security;
using ZALNERA.SSO.Utility.Logging;
using System.Web.UI;
using System.Web.Configuration;
using System.Web.UI.WebControls;

namespace ZALNERA.SSO.NClient
{
    public class ClaimsAuthorizationHttpModule : IHttpModule, IRequiresSessionState
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(ClaimsAuthorizationHttpModule));

        public void Dispose()
        {
  
        }

        public void Init(HttpApplication context)
        {
            // Init runs once for each HttpApplication instance, so every pooled instance
            // subscribes its own handlers.
            context.AuthenticateRequest += new EventHandler(OnAuthenticateRequest);
            context.PreRequestHandlerExecute += new EventHandler(context_PreRequestHandlerExecute);
        }
        protected void OnAuthenticateRequest(Object sender, EventArgs e)
        {
            logger.Info("ClaimsAuthorizationHttpModule：OnAuthenticateRequest");
            // Local mode does nothing here. Only non-local mode reaches the authorization manager.
            if (SsoLocalModelManager.Instance.IsLocalModel() == true)
            {
                //local  
            }
            else
            {
                var claimsAuthorizationManager = new ClaimsAuthorizationManager();
                // A true or false result takes the same path, so only the call itself has an
                // effect here.
                if (claimsAuthorizationManager.IsAuthCookieAuthorize())
                {
                }
            }

        }         

        /// <summary>
        /// The login host is resolved before the handler type is checked, so both branches can use
        /// it. An empty ssoSiteHost means that no cookie domain matched.
        /// </summary>
        private void context_PreRequestHandlerExecute(object sender, EventArgs e)
        {
            logger.Info("ClaimsAuthorizationHttpModule：context_PreRequestHandlerExecute");
            //不要抛出异常
            try
            {

                HttpApplication httpApp = (HttpApplication)sender;
                HttpContext context = httpApp.Context;
                if (context != null)
                {
                    HttpRequest request = context.Request;

                    CookieDomain cookieDomain = GetCookieDomain(request.Url); 
                    string ssoSiteHost = "";
                    if (cookieDomain!=null)
                    {
                        // new Uri throws if LoginUrl is not an absolute URI. The outer catch then
                        // skips all script output for this request.
                        Uri uri = new Uri(cookieDomain.LoginUrl);
                        ssoSiteHost = uri.Host;
                            
                    }



                    // Get the requested page
                    Page thisPage = context.CurrentHandler as Page;
                    if (thisPage != null)
                    {
                        // Write a JavaScript variable to the page that contains both the system code
                        // for this application and the associated system codes JSON object
                        StringBuilder sb = new StringBuilder();
                        sb.Append("<script type=\"text/javascript\">");
                        if (context.Items["systemCodes"] != null)
                        {
                           
                            // Each variable is written only when its Items entry exists, so a page
                            // can receive an empty script block.
                            string menuInfo = context.Items["systemCodes"].ToString();
                            //当前系统的菜单设置为何传输到当前业务系统中
                            menuInfo = ReplaceCurrentSystemCode(menuInfo);
                            sb.AppendFormat("var wd_sso_menuInfo=\"{0}\";",menuInfo);

                        }
                        if (context.Items["realName"] != null)
                        {
                            string realName = context.Items["realName"].ToString();
                            // The real name goes through JavaScriptStringEncode so that quotes or
                            // backslashes in it cannot close the string literal. The menu text and
                            // the host are inserted without that encoding.
                            sb.AppendFormat("var realname=\"{0}\";",HttpUtility.JavaScriptStringEncode(realName));
                        }
                        if (context.Items["passwordExpireDays"] != null)
                        {
                            // Convert.ToInt32 throws on non-numeric text, and the outer catch then
                            // drops the whole script. For example, with a warning threshold of 7,
                            // a value of 30 becomes -1 and a value of 5 stays 5.
                            Int32 passwordExpireDays = Convert.ToInt32(context.Items["passwordExpireDays"]);
                            if (passwordExpireDays > SSOSettings.Instance.ActiveDirectorySettings.PasswordWarnExpireDays)
                            {
                                passwordExpireDays=-1;
                            }
                            sb.AppendFormat("var wd_sso_passwordExpireDays=\"{0}\";", passwordExpireDays);
                        }
                        if (ssoSiteHost != "")
                        {
                            sb.AppendFormat("var ssoSiteHost=\"{0}\";", ssoSiteHost);
                        }

                        sb.Append("</script>");

                        logger.Debug("The javascript object string is : " + sb.ToString());
                        logger.Debug("The thisPage.GetType() : " + thisPage.GetType().ToString());

                        // This will write it in immediately prior to the closing </form> tag,
                        // so JavaScript code can consume it
                        if (!thisPage.ClientScript.IsStartupScriptRegistered(thisPage.GetType(), "wd-sso-script"))
                        {
                            thisPage.ClientScript.RegisterStartupScript(thisPage.GetType(), "wd-sso-script",
                                sb.ToString());
                        }
                    }
                    else
                    {

                        if (ssoSiteHost != "")
                        {
                            // Handlers that are not pages get the login host only through
                            // HttpContext.Items and receive no script.
                            System.Web.HttpContext.Current.Items.Add("ssoSiteHost", ssoSiteHost);
                        }

                        logger.Debug("Current Handler is not a System.Web.UI.Page object.");

                        if (context.CurrentHandler != null)
                        {
                            logger.Debug("context.Request.RawUrl = " + context.Request.RawUrl);
                            logger.Debug("Type = " + context.CurrentHandler.GetType());
                        }
                        else
                        {
                            logger.Debug("context.CurrentHandler is null.");
                        }
                    }
                }
                else
                {
                    logger.Debug("HttpContext is null");
                }

            }
            catch (Exception ex)
            {
                logger.Debug(ex.ToString());
            }
            logger.Debug("------------context_PreRequestHandlerExecute end------------");
        }

 
        /// <summary>
        /// Returns the first entry in CookieDomains, in enumeration order, whose Regex matches the
        /// host. It returns null when the URI is null or nothing matches.
        /// </summary>
        private static CookieDomain GetCookieDomain(Uri uri)
        {
            if (uri == null) return null;

            foreach (var item in SSOSettings.Instance.CookieDomains)
            {
                if (RegexUtils.ContainsRegex(uri.Host, item.Value.Regex))
                {
                    //use this cookie domain
                    return item.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// 去掉当前系统的系统编码
        /// </summary>
        /// <param name="systemCode"></param>
        private string ReplaceCurrentSystemCode(string systemCode)
        {
            // Removes the first occurrence of this system's code, together with one ';' separator,
            // from a ';'-separated list. Matching is by substring, so the code can also be found
            // inside a longer entry.
            string CurrentSystemCode = SSOSettings.Instance.SystemCode;
            if (systemCode.Contains(CurrentSystemCode))
            {
                int indexS = systemCode.IndexOf(CurrentSystemCode);
                // Example with current code B: in "A;B;C", indexS is 2 and indexE becomes 3+1=4,
                // so Remove(2,2) leaves "A;C".
                int indexE = systemCode.IndexOf(";", indexS);

                // With no ';' after the match, the code is the last entry. The ';' before it is
                // taken instead when there is one. For example, C in "A;B;C" gives Remove(3,2),
                // which leaves "A;B". A lone "C" becomes an empty string.
                if (indexE == -1)
                {
                    if (indexS > 0)
                    {
                        indexS = indexS - 1;
                    }
                    indexE = systemCode.Length;
                }
                else
                {
                    indexE = indexE + 1;
                }
                return systemCode.Remove(indexS, indexE - indexS);
            }
            else
            {
                return systemCode;
            }
        }


    }
}
