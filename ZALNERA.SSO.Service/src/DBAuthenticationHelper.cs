/*
 * Checks a user's stored account record against login rules and returns a ValidateCode plus a
 * message for the first rule that fails. ValidateUser looks the user up through UserService, then
 * checks in a fixed order: account exists, account enabled, no forced password change, password
 * not expired, and finally the password hash. Because the expiry checks run before the hash
 * comparison, an expired account reports Overdue whatever password is supplied. The static flag
 * and date helpers read only fields of the User entity. The password age limit is loaded once per
 * instance from AccountPolicyService.
 */
using System;
using System.Data.SqlTypes;
using ZALNERA.SSO.Utility;
using ZALNERA.SSO.Utility.Helpers;
using ZALNERA.SSO.Management.BLL;
using ZALNERA.SSO.Management.DAL.Models;

namespace ZALNERA.SSO.Service
{
    /// <summary>
    /// 这是认证类
    /// </summary>
    public class DBAuthenticationHelper
    {
        /// <summary>
        /// Bounds for treating a stored date as real: PwdLastSet before the lower bound counts as
        /// unset, and PwdExpires is only trusted strictly between the two bounds.
        /// </summary>
        public static DateTime MinDateTimeValue = new DateTime(1900, 1, 1);
        public static DateTime MaxDateTimeValue = new DateTime(2100, 1, 1);

        /// <summary>
        /// The 42-day value is replaced in the constructor, and only the whole-day part (.Days) is
        /// read later, so any fractional policy value is truncated.
        /// </summary>
        private TimeSpan maxPwdAge = new TimeSpan(42, 0, 0, 0);

        public DBAuthenticationHelper()
        {
            maxPwdAge = TimeSpan.FromDays(AccountPolicyService.Instance.MaxPwdAge);
        }

        /// <summary>
        /// 验证用户名密码 - 本方法供Web端调用
        /// </summary>
        /// <param name="sUserName">域账号</param>
        /// <param name="sPassword">密码</param>
        /// <param name="pwExpiredDays">密码过期时间</param>
        /// <returns>返回验证信息</returns>
        public ValidateCode ValidateUser(string sUserName, string sPassword, out int pwExpiredDays , out string message)
        {
            message = null;
            UserService service = new UserService();
            User userEntity = service.GetUser(sUserName);

            pwExpiredDays = 0;

            if (null == userEntity)
            {
                message = "用户不存在";
                return ValidateCode.UserIsNull;
            }

            //判断用户状态是否启用
            if (!ValidateUserEnabled(userEntity))
            {
                message = "用户被禁用";
                return ValidateCode.UserIsDisable;
            }

            //判断用户是否是下次登录密码修改
            if (ValidateUserMustChangePasswordOnNextLogon(userEntity))
            {
                message = "用户下次登录时须修改密码";
                return ValidateCode.MustChangeBeforeLogon;
            }

            //判断用户是否密码已过期
            if (PasswordExpiration(userEntity, this.maxPwdAge, out pwExpiredDays))
            {
                message = "密码已经过期";
                return ValidateCode.Overdue;
            }

            if (!ValidatePassword(userEntity, sPassword))
            {
                message = "密码错误";
                return ValidateCode.PwdError;
            }

            return ValidateCode.Pass;
        } 

        private bool ValidatePassword(User userinfo,string password)
        {
            // string.Compare is case-sensitive, so the stored Pwd must be in exactly the same text
            // form that SHA1Helper produces for the match to succeed.
            string pwdHashData = SHA1Helper.GetSHA1HashData(password);

            if (string.Compare(pwdHashData, userinfo.Pwd) == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        } 
        
        /// <summary>
        /// 判断用户账户是否启用
        /// </summary>
        /// <param name="userinfo">用户实体</param>
        /// <returns>如果启用返回true,否则返回false</returns>
        public static bool ValidateUserEnabled(User userinfo)
        {
            // Returns false when bit 0x2 of UserAccountControl is set and true otherwise; the
            // other bits are ignored.
            return !((userinfo.UserAccountControl & 0x2) == 0x2);
        }

        /// <summary>
        /// 密码是否从不失效
        /// </summary>
        /// <param name="userinfo">用户实体</param>
        public static bool ValidatePasswordNeverExpires(User userinfo)
        {
            // True only when bit 0x00010000 of UserAccountControl is set; PasswordExpiration then
            // skips all date checks.
            return (userinfo.UserAccountControl & 0x00010000) == 0x00010000;
        }

        /// <summary>
        /// 用户是否下次登录时须修改密码
        /// </summary>
        /// <param name="userinfo">用户实体</param>
        public static bool ValidateUserMustChangePasswordOnNextLogon(User userinfo)
        {
            // Any PwdLastSet earlier than 1900-01-01 counts as never set, which also covers
            // SqlDateTime.MinValue (1753) and DateTime.MinValue, so such users must change their
            // password.
            if (userinfo.PwdLastSet == (DateTime)SqlDateTime.MinValue || userinfo.PwdLastSet < MinDateTimeValue)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 计算密码是否过期，该信息是用户自己判断的，AD判断不准确
        /// 因为AD密码过期时间为[上次修改时间+过期天数]，我们需要[上次修改时间+过期天数和用户过期时间]二者最小值
        /// </summary>
        /// <param name="user"></param>
        /// <param name="maxPwdAge"></param>
        /// <param name="expiredDays"></param>
        /// <returns></returns>
        private static bool PasswordExpiration(User user, TimeSpan maxPwdAge, out int expiredDays)
        {
            // Returns true when either the policy deadline (PwdLastSet + maxPwdAge days) or a
            // plausible PwdExpires date has passed. Otherwise expiredDays gets the whole days left
            // until the earlier of those two deadlines. Example: set 10 days ago with a 42-day age
            // gives 32 days, but a PwdExpires 5 days 3 hours ahead wins and gives 5.
            if (!ValidatePasswordNeverExpires(user))
            {
                // A negative difference means the policy deadline is already in the past, so the
                // password is expired and expiredDays is 0.
                TimeSpan diff = user.PwdLastSet.AddDays(maxPwdAge.Days) - DateTime.Now;
                if (diff < TimeSpan.FromSeconds(0))
                {
                    expiredDays = 0;
                    return true;
                }

                // 由于entity中PwdExpires字段是直接所以成数据的，因此可能会出现错误数据
                if (user.PwdExpires > MinDateTimeValue && user.PwdExpires < MaxDateTimeValue && user.PwdExpires < DateTime.Now)
                {
                    expiredDays = 0;
                    return true;
                }

                // A PwdExpires outside the 1900–2100 window is treated as missing, and only the
                // policy deadline counts.
                if (user.PwdExpires > MinDateTimeValue && user.PwdExpires < MaxDateTimeValue)
                {
                    expiredDays =
                        ((user.PwdLastSet.AddDays(maxPwdAge.Days) < user.PwdExpires
                          ? user.PwdLastSet.AddDays(maxPwdAge.Days)
                          : user.PwdExpires) - DateTime.Now).Days;
                }
                else
                {
                    expiredDays = (user.PwdLastSet.AddDays(maxPwdAge.Days) - DateTime.Now).Days;
                }
            }
            else
            {
                expiredDays = -1;
            }
            return false;
        }


        /// <summary>
        /// Uses only PwdLastSet plus the policy age; it does not read PwdExpires or the
        /// never-expires flag. An unknown user returns false with 0 days. Example: set 40 days ago
        /// with a 42-day age gives false and 1 or 2 days, because .Days truncates.
        /// </summary>
        public bool AD_PasswordExpiration(string sUserName,out int expiredDays )
        {
            UserService service = new UserService();
            User userEntity = service.GetUser(sUserName);

            if (null == userEntity)
            {
                expiredDays = 0;
                return false;
            }

            TimeSpan diff = userEntity.PwdLastSet.AddDays(maxPwdAge.Days) - DateTime.Now;
            if (diff < TimeSpan.FromSeconds(0))
            {
                expiredDays = 0;
                return true;
            }
            else
            {
                expiredDays = diff.Days;
                return false;
            }


        }
    }
}
