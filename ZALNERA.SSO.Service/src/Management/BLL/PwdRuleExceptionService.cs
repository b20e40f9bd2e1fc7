/*
 * Tells whether a login ID is recorded as an exception of a given type.
 */
using ZALNERA.SSO.Management.DAL;

namespace ZALNERA.SSO.Management.BLL
{
    /// <summary>
    /// 密码规则的例外用户
    /// </summary>
    public class PwdRuleExceptionService
    {
        /// <summary>
        /// 用户是否属于该类例外（1：不使用密码策略）
        /// </summary>
        public bool Exists(string loginId, int type)
        {
            // No column is read; any matching row makes the result true.
            return DbHelper.Query("SELECT 1 AS found FROM PwdRuleException WHERE LoginID=@p0 AND Type=@p1", r => true, loginId, type).Count > 0;
        }
    }
}
