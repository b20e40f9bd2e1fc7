/*
 * Reads the per-user system blocks that CheckAccess subtracts from a user's systems.
 */
using System.Collections.Generic;
using ZALNERA.SSO.Management.DAL;
using ZALNERA.SSO.Management.DAL.Models;

namespace ZALNERA.SSO.Management.BLL
{
    /// <summary>
    /// 对用户屏蔽的系统
    /// </summary>
    public class SystemUserBlockService
    {
        /// <summary>
        /// 按条件取得屏蔽记录
        /// </summary>
        /// <param name="strWhere">SQL 条件，如 UserID='x'</param>
        public List<SystemUserBlock> GetModelList(string strWhere)
        {
            // The condition is appended verbatim after WHERE. CheckAccess builds it with the user
            // name quoted and apostrophes doubled.
            return DbHelper.Query("SELECT * FROM SystemUserBlock WHERE " + strWhere, r => new SystemUserBlock
            {
                UserID = r.Field<string>("userid"),
                SystemCode = r.Field<string>("systemcode")
            });
        }
    }
}
