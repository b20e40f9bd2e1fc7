/*
 * Lists the results of a login or account check, each with the text that
 * EnumDescriptor.GetDescription returns for display.
 */
using ZALNERA.SSO.Utility.Enums;

namespace ZALNERA.SSO.Utility
{
    /// <summary>
    /// 身份验证结果
    /// </summary>
    public enum ValidateCode
    {
        /// <summary>
        /// Pass is an alias of Success (both 0), and the members after it count up from there:
        /// PwdError is 1, UserNameOrPasswordUncorrent is 2, up to SystemError at 14. Inserting a
        /// member renumbers all later ones.
        /// </summary>
        [EnumDescriptor(Description = "验证通过")]
        Success = 0,
        /// <summary>
        /// Because Success and Pass share a value, ToString may give either name, so both must
        /// carry the same description.
        /// </summary>
        [EnumDescriptor(Description = "验证通过")]
        Pass = Success,
        [EnumDescriptor(Description = "用户名或密码错误")]
        PwdError,
        [EnumDescriptor(Description = "用户名或密码错误")]
        UserNameOrPasswordUncorrent,
        [EnumDescriptor(Description = "用户不存在")]
        UserIsNull,
        [EnumDescriptor(Description = "用户不存在")]
        UserNotExsit,
        [EnumDescriptor(Description = "用户不存在")]
        UserNotExists,
        [EnumDescriptor(Description = "用户被禁用，请联系管理员")]
        UserIsDisable,
        [EnumDescriptor(Description = "账户已经过期，请联系管理员")]
        MWOverdue,
        [EnumDescriptor(Description = "用户下次登录时须修改密码")]
        MustChangeBeforeLogon,
        [EnumDescriptor(Description = "密码已经过期")]
        Overdue,
        [EnumDescriptor(Description = "密码即将过期，请修改密码")]
        PasswordExpireWarn,
        [EnumDescriptor(Description = "您没有访问该系统的权限")]
        NoRights,
        [EnumDescriptor(Description = "您没有访问该系统的权限")]
        SystemNotExists,
        [EnumDescriptor(Description = "登录时发生错误，请联系系统管理员。")]
        ThreadError,
        [EnumDescriptor(Description = "登录时发生错误，请联系系统管理员。")]
        SystemError
    }
}
