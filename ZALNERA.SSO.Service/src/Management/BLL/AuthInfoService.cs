/*
 * Looks up the connected systems granted to a user through AuthInfo rows.
 */
using System.Collections.Generic;
using System.Linq;
using ZALNERA.SSO.Management.DAL;
using ZALNERA.SSO.Management.DAL.Models;

namespace ZALNERA.SSO.Management.BLL
{
    /// <summary>
    /// 用户的系统授权
    /// </summary>
    public class AuthInfoService
    {
        /// <summary>
        /// 取得授权给用户的全部系统，以系统代码为键
        /// </summary>
        public Dictionary<string, ConnectedSystem> GetUserAllSystemCodeByUserID(string userId)
        {
            // Grouping by code and keeping the first row collapses several grants of one system
            // into one entry, so ToDictionary does not throw. No grants gives an empty dictionary.
            return DbHelper.Query("SELECT s.* FROM ConnectedSystem s JOIN AuthInfo a ON a.SystemCode=s.SystemCode WHERE a.UserID=@p0",
                ConnectedSystemService.Map, userId).GroupBy(s => s.SystemCode).ToDictionary(g => g.Key, g => g.First());
        }
    }
}
