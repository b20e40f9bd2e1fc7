/*
 * Reads ConnectedSystem rows and maps them to models; Map is also used by AuthInfoService.
 */
using System.Collections.Generic;
using System.Data;
using ZALNERA.SSO.Management.DAL;
using ZALNERA.SSO.Management.DAL.Models;

namespace ZALNERA.SSO.Management.BLL
{
    /// <summary>
    /// 接入的业务系统
    /// </summary>
    public class ConnectedSystemService
    {
        /// <summary>
        /// 按条件取得系统列表
        /// </summary>
        /// <param name="strWhere">SQL 条件，如 DefaultSystem=1</param>
        public List<ConnectedSystem> GetConnectedSystemList(string strWhere)
        {
            // strWhere is appended verbatim after WHERE, so callers must pass a complete
            // condition.
            return DbHelper.Query("SELECT * FROM ConnectedSystem WHERE " + strWhere, Map);
        }

        internal static ConnectedSystem Map(IDataRecord r)
        {
            // Through Field, NULL columns become defaults: OrderIndex reads 0, Display reads
            // false, and text fields read null.
            return new ConnectedSystem
            {
                SystemCode = r.Field<string>("systemcode"),
                ShortName = r.Field<string>("shortname"),
                SystemURL = r.Field<string>("systemurl"),
                OrderIndex = r.Field<int>("orderindex"),
                Display = r.Field<bool>("display")
            };
        }
    }
}
