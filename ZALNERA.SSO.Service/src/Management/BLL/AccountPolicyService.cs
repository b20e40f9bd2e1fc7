/*
 * Exposes the account policy's maximum password age through a single shared instance.
 */
using System.Linq;
using ZALNERA.SSO.Management.DAL;

namespace ZALNERA.SSO.Management.BLL
{
    /// <summary>
    /// 账户策略
    /// </summary>
    public class AccountPolicyService
    {
        private static readonly AccountPolicyService _instance = new AccountPolicyService();

        public static AccountPolicyService Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// 密码最长使用期限（天）
        /// </summary>
        public int MaxPwdAge
        {
            // Each read queries the database. First throws when AccountPolicy has no rows, and a
            // NULL age reads as 0.
            get { return DbHelper.Query("SELECT MaxPwdAge FROM AccountPolicy", r => r.Field<int>("maxpwdage")).First(); }
        }
    }
}
