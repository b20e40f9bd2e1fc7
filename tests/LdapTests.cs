/*
 * Integration tests that run LDAPMembershipProvider and LdapHelper against the directory servers
 * named in Setting.xml. They need prepared accounts in known states (normal, never-expiring,
 * disabled, must-change, expired) with the passwords used here.
 */
using Xunit;
using ZALNERA.SSO.Utility;
using ZALNERA.SSO.Utility.LDAP;

namespace ZALNERA.SSO.Tests
{
    public class LdapTests
    {
        internal static LDAPMembershipProvider Provider()
        {
            ActiveDirectoryConfiguration ad = SSOSettings.Instance.ActiveDirectorySettings;
            return new LDAPMembershipProvider(ad.Server, ad.Domain, ad.DirectoryPath, ad.UserName, ad.Password);
        }

        private static ValidateCode Validate(string user, string password, out int days)
        {
            string error;
            return Provider().ValidateUser(user, password, out days, out error);
        }

        [Fact]
        public void ValidateUserAnswersDaysLeftOrItsRefusal()
        {
            int days;
            Assert.Equal(ValidateCode.Success, Validate("aduser", "Passw0rd!", out days));
            // With the default 42-day age, Days is 41 for a password set within the last day and
            // 40 for one set one to two days ago, so aduser's password must have been set no more
            // than two days before the run.
            Assert.InRange(days, 40, 41);
            Assert.Equal(ValidateCode.Success, Validate("adnever", "Passw0rd!", out days));
            Assert.Equal(-1, days);
            Assert.Equal(ValidateCode.UserNotExists, Validate("nobody", "Passw0rd!", out days));
            // This case reaches the bind only because aduser passes the account-state checks; the
            // same wrong password on addisabled would report UserIsDisable.
            Assert.Equal(ValidateCode.PwdError, Validate("aduser", "wrong", out days));
            Assert.Equal(ValidateCode.UserIsDisable, Validate("addisabled", "Passw0rd!", out days));
            Assert.Equal(ValidateCode.MustChangeBeforeLogon, Validate("admustchange", "Passw0rd!", out days));
            Assert.Equal(ValidateCode.Overdue, Validate("adexpired", "Passw0rd!", out days));
        }

        [Fact]
        public void LdapAuthenticationBindsAsTheUser()
        {
            string path = SSOSettings.Instance.LdapPath;
            // An empty attribute makes Authentication search on uid.
            Assert.Equal(ValidateCode.Success, LdapHelper.GetInstance().Authentication(path, "", "ldapuser", "LdapPass1"));
            Assert.Equal(ValidateCode.PwdError, LdapHelper.GetInstance().Authentication(path, "", "ldapuser", "wrong"));
            Assert.Equal(ValidateCode.UserNotExists, LdapHelper.GetInstance().Authentication(path, "", "nobody", "LdapPass1"));
        }

        [Fact]
        public void UnreachableServerThrowsServerDown()
        {
            ActiveDirectoryConfiguration ad = SSOSettings.Instance.ActiveDirectorySettings;
            // Keeps the host but points at port 1, where nothing is expected to answer, so the
            // search in FindUser fails and is rethrown as PrincipalServerDownException.
            var provider = new LDAPMembershipProvider(ad.Server.Split(':')[0] + ":1", ad.Domain, ad.DirectoryPath, ad.UserName, ad.Password);
            string error;
            int days;
            Assert.Throws<PrincipalServerDownException>(() => provider.ValidateUser("aduser", "Passw0rd!", out days, out error));
        }
    }
}
