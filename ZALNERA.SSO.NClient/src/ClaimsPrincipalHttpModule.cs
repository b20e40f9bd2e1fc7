/*
 * Sends requests to sign in through the single sign-on server. Outside local mode,
 * AuthenticateRequest first checks the Referer. A referrer and a target in two different
 * configured cookie domains send the browser to the referrer domain's cross-domain page. A
 * referrer outside every domain, when the target is inside one, forces a new login. Otherwise,
 * unless the URL is excluded, a forbidden system goes to the tip page and a request missing the
 * auth cookies goes to the login page. In local mode only AcquireRequestState acts, and it uses a
 * session key in place of the cookies.
 */
using System;
using System.Web.SessionState;

namespace ZALNERA.SSO.NClient
{
    using System.Security.Claims;
    using System.Web;
    using ZALNERA.SSO.Security;
    using KeyGenerator = ZALNERA.SSO.Security.KeyGenerator;
    using ZALNERA.SSO.Utility;
    using ZALNERA.SSO.Utility.Logging;


    public class ClaimsPrincipalHttpModule : IHttpModule, IRequiresSessionState
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(ClaimsPrincipalHttpModule));
        public void Dispose()
        {
   
        }

        public void Init(HttpApplication context)
        {
            context.AuthenticateRequest += this.context_AuthenticateRequest;
            // The local-mode check is attached to AcquireRequestState because it reads Session,
            // which is not yet available at AuthenticateRequest.
            context.AcquireRequestState += this.context_AcquireRequestState;
           
        }

        protected void context_AuthenticateRequest(Object sender, EventArgs e)
        {
            logger.Info("ClaimsPrincipalHttpModule：AuthenticateRequest");
            if (SsoLocalModelManager.Instance.IsLocalModel() == true)
            {
                //local  
            }
            else
            {
                HttpRequest request = HttpContext.Current.Request;
                ClaimsPrincipalManager claimsPrincipalManager = new ClaimsPrincipalManager();

                // determine if the incoming request crosses cookie domains
                CookieDomain referrerDomain = null;
                Uri targetUri = null;
                Uri referrerUri = null;

                // The cross-domain test runs first, so a request that crosses domains is never
                // checked against the untrusted-referrer rule.
                if (IsCrossDomainRequest(HttpContext.Current, out referrerDomain, out targetUri, out referrerUri))
                {
                    RedirectToCrossDomain(referrerDomain, targetUri, referrerUri);
                }
                else if (IsFromOtherDomain(HttpContext.Current) && GetCookieDomain(request.Url) != null)
                {
                    logger.Info(string.Format("因访问来源（Referer）来自于非信任域，因此需要重新登录。\\r\\n\r\n\\tRequest.UrlReferrer={0}\\r\\n\r\n\\tRequest.Url={1}\\r\\n", HttpContext.Current.Request.UrlReferrer, HttpContext.Current.Request.Url));
                    RedirectToRelogin(HttpContext.Current);
                }
                else
                {

                    String absoluteUri = request.Url.AbsoluteUri;

                    // Excluded URLs, such as static files that need no authorization, skip the
                    // forbidden and cookie checks.
                    if (claimsPrincipalManager.IsExclusion(absoluteUri))
                    {
                        return;
                    }


                    if (SSOSettings.Instance.IsForbidden)
                    {
                        HttpResponseExtensions.RedirectTipUrl();
                    }

                    if (!claimsPrincipalManager.IsAuthCookieExists())
                    {
                        logger.Info("Cookies不存在");
                        // A new random client verify code, encoded as Base64, goes with each login
                        // redirect, together with the system code and the page to return to.
                        var clientVerifyCode = GeneralConverter.ToBase64String(KeyGenerator.BytesGenerator.GeneratorCR1());
                        string currentPage = request.Url.AbsoluteUri;
                        HttpResponseExtensions.RedirectLogin(clientVerifyCode, SSOSettings.Instance.SystemCode,
                            currentPage);

                        return;
                    }
                     

                }
            }
        }

        protected void context_AcquireRequestState(Object sender, EventArgs e)
        {
           
              logger.Info("ClaimsPrincipalHttpModule：context_AcquireRequestState");

              if (SsoLocalModelManager.Instance.IsLocalModel() == true)
              {
                  HttpRequest request = HttpContext.Current.Request;
                  ClaimsPrincipalManager claimsPrincipalManager = new ClaimsPrincipalManager();
                  String absoluteUri = request.Url.AbsoluteUri;

                  if (claimsPrincipalManager.IsExclusion(absoluteUri))
                  {
                      return;
                  }


                  if (SSOSettings.Instance.IsForbidden)
                  {
                      HttpResponseExtensions.RedirectTipUrl();
                  }
 
                  var application = (HttpApplication)sender;
                  var context = application.Context;
                  // Without a session, for example for handlers that do not require session state,
                  // the request passes with no login check.
                  if(context.Session==null)
                  {
                      return;
                  }
                  // In local mode, a user counts as signed in when this session key holds a value.
                  if (context.Session["ZALNERA_SSO_UserName"] == null)
                  {
                      string ReturnUrl = System.Web.HttpContext.Current.Request.RawUrl;
                      // An empty or root raw URL returns to the configured local-mode default page
                      // after login.
                      if (string.IsNullOrEmpty(ReturnUrl) || ReturnUrl == "/")
                      {
                          ReturnUrl = SSOSettings.Instance.DefaultPageLocalModel;
                      }
                      // When ApplicationPath is "/", this produces
                      // "//LocalModelPage/html/Login.html". The Replace below turns that into
                      // "/LocalModelPage/html/Login.html". For "/app" it gives
                      // "/app/LocalModelPage/html/Login.html".
                      string LoginPage = System.Web.HttpContext.Current.Request.ApplicationPath + "/LocalModelPage/html/Login.html";

                      System.Web.HttpContext.Current.Response.Redirect(LoginPage.Replace("//", "/") + "?ReturnUrl=" + System.Web.HttpUtility.UrlEncode(ReturnUrl));
                  }
                  else
                  {
                      return;
                  }
              }
            
        }
 

        /// <summary>
        /// Returns true only when all of these hold: a Referer exists, both hosts match cookie
        /// domains, the domain names differ, and the referrer URL does not match
        /// CookieDomainCrossDomainRegex. The out values are cleared first because every return path
        /// must assign them.
        /// </summary>
        private static bool IsCrossDomainRequest(HttpContext context, out CookieDomain referrerDomain, out Uri targetUri, out Uri referrerUri)
        {
            HttpRequest request = context.Request;

            // inialise needed output argument to incoming values.
            referrerDomain = null;
            targetUri = null;
            referrerUri = null;

            if (context.Request.UrlReferrer == null)
            {
                //不存在访问来源（Referer）
                return false;
            }

            targetUri = request.Url;
            //判断目标域名是否在单点登录的信任域中
            var targetCookieDomain = GetCookieDomain(request.Url);

            referrerUri = request.UrlReferrer;
            referrerDomain = GetCookieDomain(request.UrlReferrer);

            if (targetCookieDomain == null || referrerDomain == null)
            {
                logger.Info("二者是否都在单点登录信任域中");
                return false;
            }

            // Equal names mean both hosts belong to the same cookie domain, so no cross-domain
            // redirect is needed.
            if (targetCookieDomain.Name == referrerDomain.Name)
            {
                logger.Info("二者是否是不同域");
                return false;
            }      

            //是否跳转页面
            if (!string.IsNullOrEmpty(SSOSettings.Instance.CookieDomainCrossDomainRegex))
            {                 
                // A referrer URL matching this case-insensitive pattern is never redirected across
                // domains again.
                if (RegexUtils.ContainsRegex(referrerUri.AbsoluteUri, SSOSettings.Instance.CookieDomainCrossDomainRegex, System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    logger.Info("引用域是否是跳转页面"
                        + "referrerUri.AbsoluteUri=" + referrerUri.AbsoluteUri
                        + ",SSOSettings.Instance.CookieDomainCrossDomainRegex=" + SSOSettings.Instance.CookieDomainCrossDomainRegex);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True only when a Referer exists and its host matches no configured cookie domain. A
        /// request with no Referer returns false.
        /// </summary>
        private static bool IsFromOtherDomain(HttpContext context)
        {
            HttpRequest request = context.Request;

            if (context.Request.UrlReferrer == null)
            {
                //不存在访问来源（Referer）
                return false;
            }

            //引用地址是否在单点登录的信任域中
            var referrerDomain = GetCookieDomain(request.UrlReferrer);

            if (referrerDomain == null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same lookup as the one in ClaimsAuthorizationHttpModule: the first matching entry in
        /// enumeration order, or null.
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
        /// 重定向至跨域处理界面
        /// </summary>
        /// <param name="referrerDomain"></param>
        /// <param name="targetUri"></param>
        /// <param name="referrerUri"></param>
        private static void RedirectToCrossDomain(CookieDomain referrerDomain, Uri targetUri, Uri referrerUri)
        {
            // send the visiting URL and Host header and let CrossDomain handle validation
            // of Host header
            if (referrerDomain != null && targetUri != null)
            {
                // When IsCrossDomainRequest returned true, referrerDomain and targetUri are both
                // set, so the guard above passes.
                var referrerUriString = string.Empty;
                if (referrerUri != null)
                {
                    referrerUriString = referrerUri.AbsoluteUri;
                }

                logger.Info(String.Format("发生跨域跳转，从{0}，跳转到{1}",referrerUriString , targetUri.AbsoluteUri));


                // The redirect goes to the referrer domain's cross-domain URL. It carries the
                // target URL, after ReplaceUrlPort, and the target host, both URL-encoded as
                // UTF-8.
                HttpContext.Current.Response.Redirect(referrerDomain.CrossdomainUrl + "?ReturnUrl=" + HttpUtility.UrlEncode(targetUri.AbsoluteUri.ReplaceUrlPort(), System.Text.Encoding.UTF8) + "&ReturnHost=" + HttpUtility.UrlEncode(targetUri.Host, System.Text.Encoding.UTF8));
            }
        }

        /// <summary>
        /// 重定向至重新登录
        /// </summary>
        /// <param name="context"></param>
        private static void RedirectToRelogin(HttpContext context)
        {
            HttpRequest request = context.Request;
            Uri uri = request.Url;
           
            // The caller already confirmed that the request URL matches a cookie domain. The login
            // URL of that domain receives reason=enhancedSecurity and the encoded return address.
            CookieDomain cookieDomain = GetCookieDomain(uri);
            if (cookieDomain != null)
            {
                HttpContext.Current.Response.Redirect(cookieDomain.LoginUrl + "?reason=enhancedSecurity&ReturnUrl=" + HttpUtility.UrlEncode(uri.AbsoluteUri));
            }
        }
    }



}
