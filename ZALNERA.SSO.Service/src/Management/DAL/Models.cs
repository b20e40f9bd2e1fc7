/*
 * Plain data records for the management store: users with their hashed password and password
 * dates, the per-user choice between AD and LDAP authentication, the connected business systems,
 * and which systems are hidden from which user. They carry no behavior of their own.
 * SystemUserBlock links a user identifier to a SystemCode of the kind ConnectedSystem holds.
 */
using System;

namespace ZALNERA.SSO.Management.DAL.Models
{
    /// <summary>
    /// 用户
    /// </summary>
    public class User
    {
        public string LoginID { get; set; }
        /// <summary>
        /// 真实姓名
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// 密码的SHA-1
        /// </summary>
        public string Pwd { get; set; }
        /// <summary>
        /// Held as an integer of flag bits, the same form in which LDAPMembershipProvider tests the
        /// directory attribute of this name bit by bit.
        /// </summary>
        public int UserAccountControl { get; set; }
        public DateTime PwdLastSet { get; set; }
        public DateTime PwdExpires { get; set; }
    }

    /// <summary>
    /// 用户的认证方式（1 AD，2 LDAP）
    /// </summary>
    public class UserAuthType
    {
        public string LoginID { get; set; }
        public int AuthType { get; set; }
        public bool InAD { get; set; }
        public bool InLDAP { get; set; }
        public int RemarkType { get; set; }
        public string Remark { get; set; }
        public DateTime UpdateTime { get; set; }
    }

    /// <summary>
    /// 接入的业务系统
    /// </summary>
    public class ConnectedSystem
    {
        public string SystemCode { get; set; }
        public string ShortName { get; set; }
        public string SystemURL { get; set; }
        public int OrderIndex { get; set; }
        public bool Display { get; set; }
    }

    /// <summary>
    /// 对用户屏蔽的系统
    /// </summary>
    public class SystemUserBlock
    {
        public string UserID { get; set; }
        public string SystemCode { get; set; }
    }
}
