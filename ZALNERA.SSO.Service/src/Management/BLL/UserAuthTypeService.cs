/*
 * Reads and updates a user's authentication-method row, keyed by login ID.
 */
using System.Linq;
using ZALNERA.SSO.Management.DAL;
using ZALNERA.SSO.Management.DAL.Models;

namespace ZALNERA.SSO.Management.BLL
{
    /// <summary>
    /// 用户的认证方式
    /// </summary>
    public class UserAuthTypeService
    {
        /// <summary>
        /// 取得用户的认证方式，不存在时为null
        /// </summary>
        public UserAuthType GetModel(string loginId)
        {
            // Takes the first matching row, or null when there is none. NULL booleans read false,
            // NULL numbers read 0, and a NULL UpdateTime reads DateTime.MinValue.
            return DbHelper.Query("SELECT * FROM UserAuthType WHERE LoginID=@p0", r => new UserAuthType
            {
                LoginID = r.Field<string>("loginid"),
                AuthType = r.Field<int>("authtype"),
                InAD = r.Field<bool>("inad"),
                InLDAP = r.Field<bool>("inldap"),
                RemarkType = r.Field<int>("remarktype"),
                Remark = r.Field<string>("remark"),
                UpdateTime = r.Field<System.DateTime>("updatetime")
            }, loginId).FirstOrDefault();
        }

        /// <summary>
        /// 更新用户的认证方式
        /// </summary>
        public bool Update(UserAuthType model)
        {
            // Arguments map by position: LoginID to @p0 in the WHERE clause, and the other fields
            // to @p1 through @p6. The result is true only when a row changed; an unknown login ID
            // updates nothing and returns false, with no insert.
            return DbHelper.Execute("UPDATE UserAuthType SET AuthType=@p1, InAD=@p2, InLDAP=@p3, RemarkType=@p4, Remark=@p5, UpdateTime=@p6 WHERE LoginID=@p0",
                model.LoginID, model.AuthType, model.InAD, model.InLDAP, model.RemarkType, model.Remark, model.UpdateTime) > 0;
        }
    }
}
