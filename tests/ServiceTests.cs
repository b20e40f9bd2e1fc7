/*
 * Exercises the SSO service: logins through SecurityTokenService against the database and
 * directory user sources, the refusal codes and local-model messages, AD password changes, the
 * auth and visitor cookies, and password expiry counting. Login is the shared entry point, and
 * NClientTests also uses it; it seals the token under a fresh challenge and the current time. The
 * cookie tests depend on the request URL, because the cookie domain is derived from the host of
 * the current request.
 */
using System;
using System.Web;
using Xunit;
using ZALNERA.SSO.Management.BLL;
using ZALNERA.SSO.Security;
using ZALNERA.SSO.Security.KeyGenerator;
using ZALNERA.SSO.Service;
using ZALNERA.SSO.Utility;

namespace ZALNERA.SSO.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// The empty first argument and the freshly formatted date go straight to ValidateUser; on
        /// refusal it returns null and the reason comes back through code.
        /// </summary>
        internal static AuthContents Login(string user, string password, string systemCode, out ValidateCode code)
        {
            string challenge = GeneralConverter.ToBase64String(BytesGenerator.GeneratorCR1());
            return SecurityTokenService.ValidateUser("", user, password, systemCode, challenge, out code, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// Asserts that the login is refused and hands back its code, so each refusal reads as one
        /// line.
        /// </summary>
        private static ValidateCode Refusal(string user, string password = "Passw0rd!", string systemCode = "APP")
        {
            ValidateCode code;
            Assert.Null(Login(user, password, systemCode, out code));
            return code;
        }

        [Fact]
        public void DbLoginWritesTheTokenAndTheCookiesOfItsDomain()
        {
            HttpContext context = Web.Request("http://sso.example.test/Login.aspx");
            ValidateCode code;
            AuthContents auth = Login("u1", "Passw0rd!", "APP", out code);
            Assert.Equal(ValidateCode.Success, code);
            var token = QueryStringHelper.FromUrl(new AuthTokenFacade().Decrypt(auth, auth.AuthNum));
            // systemCodes lists every system the user may use as code,name,display,order,url
            // separated by ';', including the hidden MAIL entry with display 0.
            Assert.Equal("APP,业务系统,1,1,http://app.example.test:8081/;OA,办公,1,2,http://oa.example.test/;MAIL,邮件,0,4,http://mail.example.test/", token["systemCodes"]);
            Assert.Equal("u1", token["logonUserID"]);
            Assert.Equal("张三", HttpUtility.UrlDecode(token["realName"]));
            Assert.Equal("28", token["passwordExpireDays"]);
            // The token expiry falls just under eight hours after the login.
            Assert.InRange(auth.ExpireTime, TimeSpan.FromHours(7.9), TimeSpan.FromHours(8));

            HttpCookieHelper.SetCurrentDomainCookie(auth);
            HttpCookieHelper.SetPasswordExpireDaysCookie(auth);
            Assert.Equal(auth.AuthToken, context.Response.Cookies["AuthUser_AuthToken"].Value);
            Assert.Equal("u1", context.Response.Cookies["AuthUser_LoginId"].Value);
            // Cookies go to the shared parent domain, so any example.test host can read them.
            Assert.Equal(".example.test", context.Response.Cookies["AuthUser_AuthMAC"].Domain);
            // The password-expiry cookie reads -1 for this login although the token carries 28.
            Assert.Equal("-1", context.Response.Cookies["AuthUser_PasswordExpireDays"].Value);

            // example.net has no matching cookie domain, as the null result of GetCookieDomain for
            // it shows below, so no cookies are written.
            context = Web.Request("http://sso.example.net/Login.aspx");
            HttpCookieHelper.SetCurrentDomainCookie(auth);
            Assert.Empty(context.Response.Cookies.AllKeys);
        }

        [Fact]
        public void LoginRefusalsGiveTheirCodes()
        {
            Web.Request("http://sso.example.test/Login.aspx");
            Assert.Equal(ValidateCode.UserIsNull, Refusal("nobody"));
            Assert.Equal(ValidateCode.PwdError, Refusal("u1", "wrong"));
            Assert.Equal(ValidateCode.UserIsDisable, Refusal("udisabled"));
            Assert.Equal(ValidateCode.MustChangeBeforeLogon, Refusal("umustchange"));
            Assert.Equal(ValidateCode.Overdue, Refusal("uexpired"));
            Assert.Equal(ValidateCode.PasswordExpireWarn, Refusal("uwarn"));
            // uoa exists but has no APP access, and HR is not a known system; both are reported as
            // SystemNotExists.
            Assert.Equal(ValidateCode.SystemNotExists, Refusal("uoa"));
            Assert.Equal(ValidateCode.SystemNotExists, Refusal("u1", systemCode: "HR"));
        }

        [Fact]
        public void LocalModelCheckGivesTheMessageOfEachCode()
        {
            Web.Request("http://app.example.test/Login.ashx");
            string message;
            Assert.True(SecurityTokenService.ValidateUserByLocalModel("u1", "Passw0rd!", out message));
            Assert.Equal("", message);
            Assert.False(SecurityTokenService.ValidateUserByLocalModel("u1", "wrong", out message));
            // A wrong password gives the message "username or password incorrect". An unknown user
            // gets a "contact the account administrator" message with a code. A disabled user is
            // told to contact an administrator. Both a must-change and an expired password get the
            // same "password expired, change it first" text.
            Assert.Equal("用户名或密码错误", message);
            SecurityTokenService.ValidateUserByLocalModel("nobody", "x", out message);
            Assert.Equal("用户不存在，请与账号管理员联系。（0x6502）", message);
            SecurityTokenService.ValidateUserByLocalModel("udisabled", "Passw0rd!", out message);
            Assert.Equal("用户被禁用，请联系管理员", message);
            SecurityTokenService.ValidateUserByLocalModel("umustchange", "Passw0rd!", out message);
            Assert.Equal("您的密码已经过期，需要修改密码后才能重新登录", message);
            SecurityTokenService.ValidateUserByLocalModel("uexpired", "Passw0rd!", out message);
            Assert.Equal("您的密码已经过期，需要修改密码后才能重新登录", message);
            ValidateCode code;
            // The two-argument overload checks only the credentials and reports through code.
            Assert.True(SecurityTokenService.ValidateUser("unever", "Passw0rd!", out code));
            Assert.Equal(ValidateCode.Success, code);
        }

        [Fact]
        public void DirectoryUserSourcesLogIn()
        {
            Web.Request("http://sso.example.test/Login.aspx");
            ValidateCode code;
            // Each WithSetting block switches the user source for its body only. Under ADorLDAP,
            // the database user u1 is not found and is refused as UserNotExists.
            Web.WithSetting("UserSource", "AD", () =>
            {
                Assert.NotNull(Login("aduser", "Passw0rd!", "APP", out code));
                Assert.Equal(ValidateCode.PwdError, Refusal("aduser", "wrong"));
            });
            Web.WithSetting("UserSource", "LDAP", () =>
            {
                Assert.True(SecurityTokenService.ValidateUser("ldaponly", "LdapPass1", out code));
                Assert.False(SecurityTokenService.ValidateUser("ldaponly", "wrong", out code));
                Assert.Equal(ValidateCode.UserNameOrPasswordUncorrent, code);
            });
            Web.WithSetting("UserSource", "ADorLDAP", () =>
            {
                Assert.NotNull(Login("aduser", "Passw0rd!", "APP", out code));
                Assert.Equal(ValidateCode.UserNotExists, Refusal("u1"));
                Assert.True(SecurityTokenService.ValidateUser("ldaponly", "LdapPass1", out code));
            });
            Web.WithSetting("UserSource", "LDAPtoAD", () => Assert.NotNull(Login("ldapuser", "LdapPass1", "APP", out code)));
            // An LDAPtoAD login records AuthType 1 for the user with an UpdateTime within the last
            // minute, and the user can then validate against the provider with the same password.
            var authType = new UserAuthTypeService().GetModel("ldapuser");
            Assert.Equal(1, authType.AuthType);
            Assert.InRange(authType.UpdateTime, DateTime.Now.AddMinutes(-1), DateTime.Now);
            int days;
            string error;
            Assert.Equal(ValidateCode.Success, LdapTests.Provider().ValidateUser("ldapuser", "LdapPass1", out days, out error));
        }

        [Fact]
        public void ActiveDirectoryPasswordOperations()
        {
            Web.Request("http://sso.example.test/ChangePassword.aspx");
            int days;
            string error;
            // The directory entry comes from the ou "ad".
            Assert.Equal("ad", ActiveDiretoryOperation.CreateDirectoryEntry().Properties["ou"].Value);
            Assert.False(ActiveDiretoryOperation.ModifyADUserPassword("adchange", "wrong", "Changed1!"));
            Assert.True(ActiveDiretoryOperation.ModifyADUserPassword("adchange", "Passw0rd!", "Changed1!"));
            Assert.Equal(ValidateCode.Success, LdapTests.Provider().ValidateUser("adchange", "Changed1!", out days, out error));
            Assert.Equal(ValidateCode.PwdError, LdapTests.Provider().ValidateUser("adchange", "Passw0rd!", out days, out error));
            // A reset by default forces a change before logon; passing false leaves the new
            // password usable at once.
            Assert.True(ActiveDiretoryOperation.ResetADUserPassword("adchange", "Reset1!"));
            Assert.Equal(ValidateCode.MustChangeBeforeLogon, LdapTests.Provider().ValidateUser("adchange", "Reset1!", out days, out error));
            Assert.True(ActiveDiretoryOperation.ResetADUserPassword("adchange", "Reset2!", false));
            Assert.Equal(ValidateCode.Success, LdapTests.Provider().ValidateUser("adchange", "Reset2!", out days, out error));
        }

        [Fact]
        public void CookiesAreReadDecryptedAndCleared()
        {
            Web.Request("http://sso.example.test/Login.aspx");
            ValidateCode code;
            AuthContents auth = Login("u1", "Passw0rd!", "APP", out code);
            // LoginId and AuthNum arrive wrapped in quotes, and the reader must strip them so the
            // result equals the original AuthContents.
            HttpContext context = Web.Request("http://app.example.test/Default.aspx", "",
                new HttpCookie("AuthUser_LoginId", "\"u1\""), new HttpCookie("AuthUser_AuthNum", "\"" + auth.AuthNum + "\""),
                new HttpCookie("AuthUser_AuthToken", auth.AuthToken), new HttpCookie("AuthUser_AuthMAC", auth.AuthMAC));
            AuthContents read = HttpCookieHelper.GetAuthContentsFromCookie();
            Assert.Equal("u1", read.LoginId);
            Assert.Equal(auth, read);
            Assert.Equal("u1", DecryptCookies.GetCookieCollection()["logonUserID"]);
            Assert.Equal(".example.test", HttpCookieHelper.GetCookieDomain(context.Request.Url).Name);
            Assert.Null(HttpCookieHelper.GetCookieDomain(new Uri("http://example.net/")));

            // Clearing writes the auth cookies back empty with an expiry already past.
            HttpCookieHelper.ClearCurrentAuthCooike();
            HttpCookie cleared = context.Response.Cookies["AuthUser_AuthToken"];
            Assert.Equal("", cleared.Value);
            Assert.True(cleared.Expires < DateTime.Now);
        }

        [Fact]
        public void VisitorCookieSavesAndLoadsTheUser()
        {
            HttpContext context = Web.Request("http://sso.example.test/Login.aspx");
            var visitor = new VisitorCookie();
            // With no visitor cookie, UserInfo holds an empty user name.
            Assert.Equal("", visitor.UserInfo.UserName);
            visitor.UserInfo = new LoginUserInfo { UserName = "u1", RememberMe = true, Password = "Passw0rd!" };
            visitor.SaveInfo();
            string saved = context.Response.Cookies["wd_sso_user"].Value;
            Web.Request("http://sso.example.test/Login.aspx", "", new HttpCookie("wd_sso_user", saved));
            LoginUserInfo loaded = new VisitorCookie().UserInfo;
            Assert.Equal("u1", loaded.UserName);
            Assert.True(loaded.RememberMe);
            Assert.Equal("Passw0rd!", loaded.Password);

            // A cookie that does not open gives back an empty user with RememberMe false instead
            // of an error.
            Web.Request("http://sso.example.test/Login.aspx", "", new HttpCookie("wd_sso_user", GeneralConverter.ToBase64String(new byte[16])));
            loaded = new VisitorCookie().UserInfo;
            Assert.Equal("", loaded.UserName);
            Assert.False(loaded.RememberMe);
        }

        [Fact]
        public void PasswordExpirationCountsDaysLeft()
        {
            int days;
            var helper = new DBAuthenticationHelper();
            // The return value says whether the password has expired, and days is the number left:
            // 31 days left for u1, and true with 0 days for uexpired.
            Assert.False(helper.AD_PasswordExpiration("u1", out days));
            Assert.Equal(31, days);
            Assert.True(helper.AD_PasswordExpiration("uexpired", out days));
            Assert.Equal(0, days);
        }
    }
}
