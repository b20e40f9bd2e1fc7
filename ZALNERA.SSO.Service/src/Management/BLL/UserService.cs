/*
 * Fetches one user record by login ID.
 */
using System.Linq;
using ZALNERA.SSO.Management.DAL;
using ZALNERA.SSO.Management.DAL.Models;

namespace ZALNERA.SSO.Management.BLL
{
    /// <summary>
    /// 用户
    /// </summary>
    public class UserService
    {
        /// <summary>
        /// 按登录账号取得用户，不存在时为null
        /// </summary>
        public User GetUser(string loginId)
        {
            // Returns the first matching row, or null. NULL dates read as DateTime.MinValue and
            // NULL numbers as 0, and Pwd is returned exactly as stored.
            return DbHelper.Query("SELECT * FROM Users WHERE LoginID=@p0", r => new User
            {
                LoginID = r.Field<string>("loginid"),
                UserName = r.Field<string>("username"),
                Pwd = r.Field<string>("pwd"),
                UserAccountControl = r.Field<int>("useraccountcontrol"),
                PwdLastSet = r.Field<System.DateTime>("pwdlastset"),
                PwdExpires = r.Field<System.DateTime>("pwdexpires")
            }, loginId).FirstOrDefault();
        }
    }
}
