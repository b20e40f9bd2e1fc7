/*
 * Checks Active Directory accounts and changes their passwords. Each public method first calls
 * FindUser, which searches by sAMAccountName under the configured path using the service account.
 * ValidateUser then judges account flags and password age from the search result before binding as
 * the user through LdapHelper.Bind, while all writes go through Update. Search failures surface as
 * PrincipalServerDownException from every public method.
 */
using System;
using System.DirectoryServices;

namespace ZALNERA.SSO.Utility.LDAP
{
    /// <summary>
    /// 活动目录（AD）用户的验证与密码操作，通过服务账号查找用户
    /// </summary>
    public class LDAPMembershipProvider
    {
        /// <summary>
        /// userAccountControl bits for a disabled account and for a password that never expires,
        /// tested with a bitwise AND.
        /// </summary>
        private const int ACCOUNTDISABLE = 0x2;
        private const int DONT_EXPIRE_PASSWORD = 0x10000;
        private readonly string _server;
        private readonly string _domain;
        private readonly string _directoryPath;
        private readonly string _userName;
        private readonly string _password;

        /// <summary>
        /// 密码最长使用期限
        /// </summary>
        public TimeSpan MaxPwdAge { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="server">服务器（主机[:端口]）</param>
        /// <param name="domain">域名</param>
        /// <param name="directoryPath">用户所在的目录路径</param>
        /// <param name="userName">服务账号</param>
        /// <param name="password">服务账号密码</param>
        public LDAPMembershipProvider(string server, string domain, string directoryPath, string userName, string password)
        {
            _server = server;
            _domain = domain;
            _directoryPath = directoryPath;
            _userName = userName;
            _password = password;
            // Used only by ValidateUser to turn pwdLastSet into an expiry.
            MaxPwdAge = TimeSpan.FromDays(42);
        }

        /// <summary>
        /// 验证用户名密码
        /// </summary>
        /// <param name="userName">账号（sAMAccountName）</param>
        /// <param name="password">密码</param>
        /// <param name="passwordExpireDays">密码剩余天数，永不过期为-1</param>
        /// <param name="error">验证失败的原因</param>
        /// <returns></returns>
        public ValidateCode ValidateUser(string userName, string password, out int passwordExpireDays, out string error)
        {
            // Every failure path leaves passwordExpireDays at 0; only Success sets it.
            passwordExpireDays = 0;
            SearchResult user = FindUser(userName);
            if (user == null)
            {
                error = "用户不存在";
                return ValidateCode.UserNotExists;
            }
            // A missing attribute counts as 0. For userAccountControl that means no flags are set;
            // for pwdLastSet it leads to the must-change result below.
            int control = Convert.ToInt32(Property(user, "userAccountControl") ?? "0");
            long pwdLastSet = Convert.ToInt64(Property(user, "pwdLastSet") ?? "0");
            if ((control & ACCOUNTDISABLE) == ACCOUNTDISABLE)
            {
                error = "用户被禁用";
                return ValidateCode.UserIsDisable;
            }
            if (pwdLastSet == 0)
            {
                error = "用户下次登录时须修改密码";
                return ValidateCode.MustChangeBeforeLogon;
            }
            // pwdLastSet is a Windows file time in UTC. Example: a password set 10.5 days ago with
            // MaxPwdAge of 42 days leaves 31.5 days.
            TimeSpan left = DateTime.FromFileTimeUtc(pwdLastSet).Add(MaxPwdAge) - DateTime.UtcNow;
            // The checks run in the order disabled, must-change, expired, then password, so a
            // wrong password on a disabled or expired account reports the account state rather
            // than PwdError. Expiry is skipped for accounts with the never-expires bit set.
            if ((control & DONT_EXPIRE_PASSWORD) != DONT_EXPIRE_PASSWORD && left < TimeSpan.Zero)
            {
                error = "密码已经过期";
                return ValidateCode.Overdue;
            }
            if (!LdapHelper.Bind(user.Path, password))
            {
                error = "密码错误";
                return ValidateCode.PwdError;
            }
            error = null;
            // TimeSpan.Days truncates: 31.5 days left is reported as 31, and 0.9 days as 0.
            passwordExpireDays = (control & DONT_EXPIRE_PASSWORD) == DONT_EXPIRE_PASSWORD ? -1 : left.Days;
            return ValidateCode.Success;
        }

        /// <summary>
        /// 用户修改密码，原密码不正确时返回false
        /// </summary>
        public bool ChangePassword(string userName, string oldPassword, string newPassword)
        {
            SearchResult user = FindUser(userName);
            // The old password is verified by a bind before SetPassword runs; SetPassword searches
            // for the user again and writes with the service account.
            if (user == null || !LdapHelper.Bind(user.Path, oldPassword))
            {
                return false;
            }
            return SetPassword(userName, newPassword);
        }

        /// <summary>
        /// 重设用户密码，用户不存在时返回false
        /// </summary>
        /// <exception cref="PasswordException">目录服务器拒绝了新密码</exception>
        public bool SetPassword(string userName, string password)
        {
            SearchResult user = FindUser(userName);
            if (user == null)
            {
                return false;
            }
            try
            {
                // The password is written first, then pwdLastSet is set to now so the age check in
                // ValidateUser starts again from this moment. An exception from either write
                // becomes a PasswordException that carries the original exception as its inner
                // exception.
                Update(user, "userPassword", password);
                Update(user, "pwdLastSet", DateTime.UtcNow.ToFileTimeUtc().ToString());
            }
            catch (Exception ex)
            {
                throw new PasswordException(string.Format("用户 {0} 的密码设置失败：{1}", userName, ex.Message), ex);
            }
            return true;
        }

        /// <summary>
        /// 让密码立即过期，用户下次登录时须修改密码
        /// </summary>
        /// <exception cref="PrincipalOperationException">更新目录失败</exception>
        public void ExpirePasswordNow(string userName)
        {
            SearchResult user = FindUser(userName);
            if (user == null)
            {
                // Unlike SetPassword, which returns false, this method treats a missing user as an
                // error; the inner exception is null in that case.
                throw new PrincipalOperationException(string.Format("用户 {0} 不存在", userName), null);
            }
            try
            {
                Update(user, "pwdLastSet", "0");
            }
            catch (Exception ex)
            {
                throw new PrincipalOperationException(string.Format("用户 {0} 的密码过期设置失败：{1}", userName, ex.Message), ex);
            }
        }

        private SearchResult FindUser(string userName)
        {
            var root = new DirectoryEntry("LDAP://" + _server + "/" + _directoryPath, _userName, _password, AuthenticationTypes.Secure);
            try
            {
                return LdapHelper.Find(root, "sAMAccountName", userName);
            }
            catch (Exception ex)
            {
                // Any search failure, not only an unreachable server, is reported this way,
                // whereas a user who is simply not found returns null.
                throw new PrincipalServerDownException(string.Format("无法连接目录服务器 {0}（{1}）：{2}", _server, _domain, ex.Message), ex);
            }
        }

        private void Update(SearchResult user, string name, string value)
        {
            var entry = new DirectoryEntry(user.Path, _userName, _password, AuthenticationTypes.Secure);
            entry.Properties[name].Value = value;
            entry.CommitChanges();
        }

        private static string Property(SearchResult result, string name)
        {
            // Returns the first value of a possibly multi-valued attribute as text, or null when
            // the result lacks the attribute.
            return result.Properties[name].Count == 0 ? null : result.Properties[name][0].ToString();
        }
    }
}
