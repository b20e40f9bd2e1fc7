/*
 * Wraps Active Directory access behind the settings in
 * SSOSettings.Instance.ActiveDirectorySettings. It builds a DirectoryEntry for the configured
 * service account, checks a user's own password by binding as that user, and changes or resets
 * passwords through an LDAPMembershipProvider built from the same server, domain, path and service
 * credentials. Every method reads the settings afresh and creates its own connection objects, so
 * the logger is the only thing shared between calls. ClaimsAuthenticationManager calls the
 * three-argument reset to copy a password that LDAP has just accepted into AD.
 */
using System;
using ZALNERA.SSO.Utility;
using ZALNERA.SSO.Utility.Logging;
using ZALNERA.SSO.Utility.LDAP;
using System.DirectoryServices;
using ZALNERA.SSO.Management.BLL;

namespace ZALNERA.SSO.Service {
    public static class ActiveDiretoryOperation {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(ActiveDiretoryOperation));

        /// <summary>
        /// Returns a DirectoryEntry that is configured but not yet bound, so bad credentials
        /// surface only when a caller first uses it. The caller owns the entry and must dispose it.
        /// If configuring throws, the method logs at Info and returns null.
        /// </summary>
        public static DirectoryEntry CreateDirectoryEntry() {
            ActiveDirectoryConfiguration activeDirectoryConfiguration = SSOSettings.Instance.ActiveDirectorySettings;
            try {
                DirectoryEntry adrootPath = new DirectoryEntry();
                adrootPath.Path = "LDAP://" + activeDirectoryConfiguration.Server + "/" + activeDirectoryConfiguration.DirectoryPath;
                adrootPath.Username = activeDirectoryConfiguration.UserName;
                adrootPath.Password = activeDirectoryConfiguration.Password;
                adrootPath.AuthenticationType = AuthenticationTypes.Secure;
                return adrootPath;
            } catch {
                logger.Info(string.Format("{0}^用户 {0} 创建活动目录连接失败", activeDirectoryConfiguration.UserName));
                return null;
            }
        }

        /// <summary>
        /// Checks the password by binding as the user rather than as the service account. Any
        /// exception is logged and yields false, whether the password was rejected, the server was
        /// unreachable or a setting was missing, so the result cannot tell those cases apart.
        /// </summary>
        public static bool Authenticate(string userName, string password) {
            bool result = false;
            try {
                ActiveDirectoryConfiguration adSettings = SSOSettings.Instance.ActiveDirectorySettings;
                using (DirectoryEntry root = new DirectoryEntry()) {
                    root.Path = "LDAP://" + adSettings.Server + "/" + adSettings.DirectoryPath;
                    root.Username = userName;
                    root.Password = password;
                    // Reading NativeObject forces the bind; without it no server call would happen
                    // and every password would pass.
                    object nativeObject = root.NativeObject;
                    result = true;
                }
            } catch (Exception) {
                logger.Info(string.Format("{0}^用户 {0} 验证密码失败", userName));
            }
            return result;
        }

        /// <summary>
        /// Delegates to the provider's ChangePassword, which receives the old password as well as
        /// the new one, and returns its result unchanged; exceptions from the provider are not
        /// caught here.
        /// </summary>
        public static bool ModifyADUserPassword(string userName, string oldPassword, string newPassword) {
            ActiveDirectoryConfiguration activeDirectoryConfiguration = SSOSettings.Instance.ActiveDirectorySettings;
            LDAPMembershipProvider ldapMembershipProvider = new LDAPMembershipProvider(activeDirectoryConfiguration.Server,
                activeDirectoryConfiguration.Domain,
                activeDirectoryConfiguration.DirectoryPath,
                activeDirectoryConfiguration.UserName,
                activeDirectoryConfiguration.Password
                );
            bool result = ldapMembershipProvider.ChangePassword(userName, oldPassword, newPassword);
            return result;

        }

        /// <summary>
        /// Administrative reset: sets defaultPwd and then always marks the password as expired, so
        /// the user must change it at the next logon. The expiry call runs even when SetPassword
        /// returned false, and its outcome does not change the returned value.
        /// </summary>
        public static bool ResetADUserPassword(string userName, string defaultPwd) {
            ActiveDirectoryConfiguration activeDirectoryConfiguration = SSOSettings.Instance.ActiveDirectorySettings;
            LDAPMembershipProvider ldapMembershipProvider = new LDAPMembershipProvider(activeDirectoryConfiguration.Server,
                activeDirectoryConfiguration.Domain,
                activeDirectoryConfiguration.DirectoryPath,
                activeDirectoryConfiguration.UserName,
                activeDirectoryConfiguration.Password
                );
            bool result = ldapMembershipProvider.SetPassword(userName, defaultPwd); //重设密码
            ldapMembershipProvider.ExpirePasswordNow(userName);//强制用户下次登陆时更改密码
            return result;
        }

        /// <summary>
        /// Same as the two-argument reset, except that the expiry is optional. Passing false leaves
        /// the new password usable as it is, which is how a login copies a password that LDAP has
        /// just accepted into AD.
        /// </summary>
        public static bool ResetADUserPassword(string userName, string defaultPwd, bool expirePasswordNow) {
            ActiveDirectoryConfiguration activeDirectoryConfiguration = SSOSettings.Instance.ActiveDirectorySettings;
            LDAPMembershipProvider ldapMembershipProvider = new LDAPMembershipProvider(activeDirectoryConfiguration.Server,
                activeDirectoryConfiguration.Domain,
                activeDirectoryConfiguration.DirectoryPath,
                activeDirectoryConfiguration.UserName,
                activeDirectoryConfiguration.Password
                );
            bool result = ldapMembershipProvider.SetPassword(userName, defaultPwd); //重设密码
            if (expirePasswordNow) {
                ldapMembershipProvider.ExpirePasswordNow(userName);//强制用户下次登陆时更改密码
            }
            return result;
        }
    }
}
