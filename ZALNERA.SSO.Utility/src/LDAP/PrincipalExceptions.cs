/*
 * Exceptions raised by LDAPMembershipProvider. SetPassword, and ChangePassword through it, raise
 * PasswordException; FindUser raises PrincipalServerDownException for any search failure;
 * ExpirePasswordNow raises PrincipalOperationException, with a null inner exception when the user
 * is missing.
 */
using System;

namespace ZALNERA.SSO.Utility.LDAP
{
    /// <summary>
    /// 目录服务器拒绝了密码
    /// </summary>
    public class PasswordException : Exception
    {
        public PasswordException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// 无法连接目录服务器
    /// </summary>
    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// 更新目录时发生错误
    /// </summary>
    public class PrincipalOperationException : Exception
    {
        public PrincipalOperationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
