/*
 * Drives the client-side SSO pieces the way a web request would: the guard and authorization
 * modules, the logout handler, the forbid-system handler and the auth-contents handler. Each test
 * builds a request context, runs one module or handler against it, then reads the redirect,
 * cookies, principal or response text that it left behind. Cookie sets are built from an
 * AuthContents, either from a real login through ServiceTests.Login or from a token sealed here
 * with a fresh challenge. Private helpers on the modules are reached by reflection so their
 * parsing rules can be checked directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Web;
using Xunit;
using ZALNERA.SSO.Claims;
using ZALNERA.SSO.NClient;
using ZALNERA.SSO.Security;
using ZALNERA.SSO.Security.KeyGenerator;
using ZALNERA.SSO.Utility;
using ZALNERA.SSO.Utility.Helpers;

namespace ZALNERA.SSO.Tests
{
    public class NClientTests
    {
        /// <summary>
        /// Exposes the guard module's protected handler so a test can run it without an HTTP
        /// pipeline; the null sender means the module must find the request through the context
        /// Web.Request prepared.
        /// </summary>
        private class PrincipalModule : ClaimsPrincipalHttpModule
        {
            public void Authenticate()
            {
                context_AuthenticateRequest(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Same exposure for the authorization module, whose handler is named OnAuthenticateRequest
        /// rather than context_AuthenticateRequest.
        /// </summary>
        private class AuthorizationModule : ClaimsAuthorizationHttpModule
        {
            public void Authenticate()
            {
                OnAuthenticateRequest(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Turns the four AuthContents fields into the four AuthUser_ cookies that the modules and
        /// handlers read, so a test can present any token as if the browser had sent it.
        /// </summary>
        private static HttpCookie[] Cookies(AuthContents auth)
        {
            return new[]
            {
                new HttpCookie("AuthUser_LoginId", auth.LoginId), new HttpCookie("AuthUser_AuthNum", auth.AuthNum),
                new HttpCookie("AuthUser_AuthToken", auth.AuthToken), new HttpCookie("AuthUser_AuthMAC", auth.AuthMAC)
            };
        }

        /// <summary>
        /// Seals arbitrary token text under a new challenge, which lets tests fake a login with
        /// chosen system codes; LoginId is set afterwards because Encrypt does not fill it.
        /// </summary>
        private static AuthContents Token(string text)
        {
            AuthContents auth = new AuthTokenFacade().Encrypt(text, GeneralConverter.ToBase64String(BytesGenerator.GeneratorCR1()));
            auth.LoginId = "u1";
            return auth;
        }

        /// <summary>
        /// Calls a private instance method that takes one string and returns a string; if the name
        /// changes, GetMethod returns null and the call throws.
        /// </summary>
        private static string Invoke(object target, string method, string argument)
        {
            return (string)target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, new object[] { argument });
        }

        [Fact]
        public void GuardSendsVisitorsWithoutCookiesToLoginAndPassesExcludedFiles()
        {
            HttpContext context = Web.Request("http://app.example.test/Default.aspx");
            new PrincipalModule().Authenticate();
            var query = QueryStringHelper.FromUrl(context.Response.RedirectLocation);
            // With no auth cookies, the guard redirects to the SSO login page and carries the
            // system code, the original URL as ReturnUrl and a base64 challenge; for example the
            // challenge must decode to exactly 256 bytes.
            Assert.StartsWith("http://sso.example.test:8082/Login.aspx?", context.Response.RedirectLocation);
            Assert.Equal("APP", query["systemCode"]);
            Assert.Equal("http://app.example.test/Default.aspx", query["ReturnUrl"]);
            Assert.Equal(256, Convert.FromBase64String(query["challenge"]).Length);

            // The auth-contents handler path is excluded, so the guard leaves it alone and sets no
            // redirect.
            context = Web.Request("http://app.example.test/getAuthContents.axd");
            new PrincipalModule().Authenticate();
            Assert.Null(context.Response.RedirectLocation);
        }

        [Fact]
        public void AuthorizationOpensTheCookieTokenIntoThePrincipal()
        {
            Web.Request("http://sso.example.test/Login.aspx");
            ValidateCode code;
            AuthContents auth = ServiceTests.Login("u1", "Passw0rd!", "APP", out code);
            HttpContext context = Web.Request("http://app.example.test/Default.aspx", "", Cookies(auth));
            new AuthorizationModule().Authenticate();
            Assert.Null(context.Response.RedirectLocation);
            var principal = Assert.IsAssignableFrom<IClaimsPrincipal>(context.User);
            Assert.Equal("u1", principal.Identity.UserName);
            // The claim keeps the URL-encoded realName from the token, while context.Items holds
            // the decoded name; PasswordExpireDays is the number the login put into the token.
            Assert.Equal("%e5%bc%a0%e4%b8%89", principal.Identity.Claims["realName"]);
            Assert.Equal(28, principal.Identity.PasswordExpireDays);
            Assert.Equal("张三", context.Items["realName"]);
            // A valid cookie token is written back to the response unchanged.
            Assert.Equal(auth.AuthToken, context.Response.Cookies["AuthUser_AuthToken"].Value);

            // This token lists only OA, not this site's APP code, so the module redirects with a
            // message meaning "you do not have permission to access this system".
            context = Web.Request("http://app.example.test/Default.aspx", "", Cookies(Token("systemCodes=OA,办公,1,2,http://oa/&logonUserID=u1")));
            new AuthorizationModule().Authenticate();
            Assert.Equal("您没有访问该系统的权限", QueryStringHelper.FromUrl(context.Response.RedirectLocation)["message"]);

            // The default contents produce no redirect.
            context = Web.Request("http://app.example.test/Default.aspx", "", Cookies(AuthContents.DefaultAuthContent));
            new AuthorizationModule().Authenticate();
            Assert.Null(context.Response.RedirectLocation);
        }

        [Fact]
        public void RulesOfExclusionSystemCodesAndTheMenu()
        {
            var guard = new ClaimsPrincipalManager();
            // Exclusion looks at the path, not the query string: ".css" in a query is not
            // excluded, and the bare root is not excluded either.
            Assert.False(guard.IsExclusion("http://app.example.test/Default.aspx?x=.css"));
            Assert.False(guard.IsExclusion("http://app.example.test/"));
            Assert.True(guard.IsExclusion("http://app.example.test/site.css"));
            Assert.True(guard.IsExclusion("http://app.example.test/updateIsForbidden.axd?sign=1"));
            Assert.True(guard.IsExclusion("http://app.example.test/LocalModelPage/html/Login.html"));

            // Parses a semicolon list of comma fields into SystemCodeInfo. Traced on this input:
            // the empty entry and "bad" are dropped, OA is kept with only three fields, and the
            // third field 1 or 0 gives Display, the fourth gives OrderIndex (3 for APP) and the
            // fifth gives SystemURL. Keys keep input order.
            var codes = (Dictionary<string, SystemCodeInfo>)typeof(NClient.ClaimsAuthorizationManager)
                .GetMethod("ConvertToSystemCodes", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new NClient.ClaimsAuthorizationManager(), new object[] { "APP,业务,1,3,http://app/;;bad;OA,办公,1;MAIL,邮件,0,4,http://mail/" });
            Assert.Equal(new[] { "APP", "OA", "MAIL" }, codes.Keys);
            Assert.True(codes["APP"].Display);
            Assert.False(codes["MAIL"].Display);
            Assert.Equal(3, codes["APP"].OrderIndex);
            Assert.Equal("http://mail/", codes["MAIL"].SystemURL);

            var module = new ClaimsAuthorizationHttpModule();
            // Removes the current APP entry wherever it stands in the list and drops its
            // separator; a list without APP comes back unchanged.
            Assert.Equal("OA,o,1,2,u", Invoke(module, "ReplaceCurrentSystemCode", "APP,a,1,1,u;OA,o,1,2,u"));
            Assert.Equal("OA,o,1,2,u", Invoke(module, "ReplaceCurrentSystemCode", "OA,o,1,2,u;APP,a,1,1,u"));
            Assert.Equal("OA,o,1,2,u", Invoke(module, "ReplaceCurrentSystemCode", "OA,o,1,2,u"));
        }

        [Fact]
        public void LogoutExpiresEveryCookie()
        {
            HttpContext context = Web.Request("http://app.example.test/logout.axd", "", Cookies(Token("logonUserID=u1")));
            new ClientLogoutHttpHandler().ProcessRequest(context);
            // Logout must set at least the four auth cookies, and every cookie it sets must
            // already be expired.
            Assert.Subset(new HashSet<string>(context.Response.Cookies.AllKeys), new HashSet<string> { "AuthUser_LoginId", "AuthUser_AuthNum", "AuthUser_AuthToken", "AuthUser_AuthMAC" });
            foreach (string name in context.Response.Cookies.AllKeys)
            {
                Assert.True(context.Response.Cookies[name].Expires < DateTime.Now);
            }
        }

        [Fact]
        public void ForbidCallChecksDateAndSignThenSavesTheSetting()
        {
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string stale = DateTime.Now.AddMinutes(-6).ToString("yyyy-MM-dd HH:mm:ss");
            // Builds a bare context whose response writes into a string, makes it current, and
            // returns what the handler wrote, so each outcome is read as plain text.
            Func<string, string, string, string> call = (isForbidden, sdate, signature) =>
            {
                var writer = new StringWriter();
                var context = new HttpContext(new HttpRequest("", "http://app.example.test/updateIsForbidden.axd",
                    "isForbidden=" + isForbidden + "&sdate=" + HttpUtility.UrlEncode(sdate) + "&sign=" + signature), new HttpResponse(writer));
                HttpContext.Current = context;
                new SsoForbiddenSystemHttpHandler().ProcessRequest(context);
                context.Response.Flush();
                return writer.ToString();
            };
            // The signature is the MD5 of value, date and Key2 concatenated in that order; any
            // other order fails the check.
            Func<string, string, string> sign = (value, date) => MD5Helper.GetMD5(value + date + SSOSettings.Instance.Key2);
            // A wrong sign gives "signature error". A correctly signed date six minutes old gives
            // "time invalid". A value other than true or false, even when signed, gives "parameter
            // error".
            Assert.Equal("签名错误", call("true", now, "bad"));
            Assert.Equal("时间无效", call("true", stale, sign("true", stale)));
            Assert.Equal("参数错误", call("yes", now, sign("yes", now)));
            // Starting from false, a valid call must change the live setting and also persist it
            // to the settings file.
            Web.WithSetting("IsForbidden", "false", () =>
            {
                Assert.Equal("OK", call("true", now, sign("true", now)));
                Assert.True(SSOSettings.Instance.IsForbidden);
                Assert.Contains("<IsForbidden>true</IsForbidden>", File.ReadAllText(SSOSettings.FilePath));
            });
        }

        [Fact]
        public void ForbidCallReachesTheRunningSiteInEachForm()
        {
            // The log folder is cleared first so the final check sees only entries from this run.
            string log = AppDomain.CurrentDomain.BaseDirectory + "log";
            if (Directory.Exists(log)) Directory.Delete(log, true);
            string site = "http://app.example.test:8081/";
            // The running example site reads this Setting.xml; it is restored in finally so later
            // runs start from the same state.
            string setting = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../examples/ClientSite/Setting.xml");
            string original = File.ReadAllText(setting);
            try
            {
                Assert.Equal("OK", SsoForbiddenSystemManager.EditForbiddenSystemOnClient(true, site));
                Assert.Contains("<IsForbidden>true</IsForbidden>", File.ReadAllText(setting));
                Assert.Equal("OK", SsoForbiddenSystemManager.EditForbiddenSystemOnClient(false, site, ""));
                Assert.Contains("<IsForbidden>false</IsForbidden>", File.ReadAllText(setting));
                // The site's host name does not resolve, so the call is given the address of
                // app.example.test as an extra argument and must still reach the site.
                Assert.Equal("OK", SsoForbiddenSystemManager.EditForbiddenSystemOnClient(true, "http://unresolved.example.test:8081/", "",
                    Dns.GetHostAddresses("app.example.test")[0].ToString()));
                Assert.Contains("<IsForbidden>true</IsForbidden>", File.ReadAllText(setting));
                // Some log file must record that the disable-system operation returned OK.
                Assert.Contains("禁用系统操作OK", string.Concat(Array.ConvertAll(Directory.GetFiles(log), File.ReadAllText)));
            }
            finally
            {
                File.WriteAllText(setting, original);
            }
        }

        [Fact]
        public void AuthContentsHandlerIssuesTokenCookiesForAUser()
        {
            Func<string, string> call = query =>
            {
                var writer = new StringWriter();
                var context = new HttpContext(new HttpRequest("", "http://app.example.test/getAuthContents.axd", query), new HttpResponse(writer));
                HttpContext.Current = context;
                ((IHttpHandler)new SsoGetAuthContentsHttpHandler()).ProcessRequest(context);
                context.Response.Flush();
                return writer.ToString();
            };
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Without sdate and sign the handler writes nothing.
            Assert.Equal("", call("userID=x1"));
            var cookies = new Dictionary<string, string>();
            // A signed call returns "name:value" pairs joined by ';'. Each pair is cut at its
            // first colon, so a value may itself contain colons.
            foreach (string pair in call("userID=x1&sdate=" + HttpUtility.UrlEncode(now) + "&sign=" + MD5Helper.GetMD5("x1" + now + SSOSettings.Instance.Key2)).Split(';'))
            {
                cookies[pair.Substring(0, pair.IndexOf(':'))] = pair.Substring(pair.IndexOf(':') + 1);
            }
            Assert.Equal("x1", cookies["AuthUser_LoginId"]);
            var auth = new AuthContents { AuthNum = cookies["AuthUser_AuthNum"], AuthToken = cookies["AuthUser_AuthToken"], AuthMAC = cookies["AuthUser_AuthMAC"] };
            // The returned cookies open with their own AuthNum into a token for x1 whose
            // systemCodes holds only APP, with empty name and URL and order 0.
            var token = QueryStringHelper.FromUrl(new AuthTokenFacade().Decrypt(auth, auth.AuthNum));
            Assert.Equal("x1", token["logonUserID"]);
            Assert.Equal("APP,,,0,", token["systemCodes"]);
        }
    }
}
