/*
 * Finds a directory entry by an account attribute and checks a password by binding as that entry.
 * Authentication serves plain LDAP servers through the singleton. Find and Bind are also used by
 * LDAPMembershipProvider, which runs its search with a service account instead.
 */
using System;
using System.DirectoryServices;

namespace ZALNERA.SSO.Utility.LDAP
{
    /// <summary>
    /// LDAP 服务器的用户验证
    /// </summary>
    public class LdapHelper
    {
        private static readonly LdapHelper _instance = new LdapHelper();

        private LdapHelper()
        {
        }

        /// <summary>
        /// 取得实例
        /// </summary>
        public static LdapHelper GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// 匿名查找用户，再以用户自己的密码绑定
        /// </summary>
        /// <param name="path">用户所在的目录路径，如 LDAP://host:port/ou=people,dc=example,dc=com</param>
        /// <param name="attribute">账号属性，为空时为 uid</param>
        /// <param name="userName">账号</param>
        /// <param name="password">密码</param>
        /// <returns>Success、UserNotExists 或 PwdError</returns>
        public ValidateCode Authentication(string path, string attribute, string userName, string password)
        {
            // The search root is opened without explicit credentials. A missing user gives
            // UserNotExists, and search errors propagate uncaught.
            SearchResult user = Find(new DirectoryEntry(path), string.IsNullOrEmpty(attribute) ? "uid" : attribute, userName);
            if (user == null)
            {
                return ValidateCode.UserNotExists;
            }
            return Bind(user.Path, password) ? ValidateCode.Success : ValidateCode.PwdError;
        }

        internal static SearchResult Find(DirectoryEntry root, string attribute, string userName)
        {
            // userName is escaped but attribute is inserted as it stands. FindOne returns the
            // first match, or null when there is none.
            var searcher = new DirectorySearcher(root, string.Format("({0}={1})", attribute, Escape(userName)));
            return searcher.FindOne();
        }

        /// <summary>
        /// 以条目自己的DN和密码绑定，成功返回true
        /// </summary>
        internal static bool Bind(string entryPath, string password)
        {
            string dn = entryPath.Substring(entryPath.IndexOf('/', "ldap://".Length) + 1);
            try
            {
                new DirectoryEntry(entryPath, dn, password, AuthenticationTypes.None).RefreshCache();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string Escape(string value)
        {
            // Backslash is replaced first, so the backslashes added by the later replacements are
            // not escaped again.
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }
    }
}
