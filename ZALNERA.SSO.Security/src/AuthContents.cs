/*
 * Holds the parts of a single sign-on credential: login id, challenge number, encrypted token and
 * its MAC. It also holds the cookie names these travel under and a countdown of days until the
 * password expires. AuthTokenFacade.Encrypt fills AuthNum, AuthToken and AuthMAC, and Decrypt
 * reads them back. Equality and hashing look only at those three strings, compared without regard
 * to case, so instances that differ only in LoginId or expiry values still count as equal.
 * DefaultAuthContent is built once by the static constructor and shared by every caller.
 */
using System;
using System.Globalization;

namespace ZALNERA.SSO.Security
{
    /// <summary>
    /// 验证令牌实体
    /// </summary>
    public class AuthContents : IEquatable<AuthContents>
    {
        #region -  常量  -
        /// <summary>
        /// 验证码名称
        /// </summary>
        public const string CONST_AUTHNUM_COOKIENAME = "AuthUser_AuthNum";

        /// <summary>
        /// 验证签名名称
        /// </summary>
        public const string CONST_AUTHTOKEN_COOKIENAME = "AuthUser_AuthToken";

        /// <summary>
        /// 验证MAC码名称
        /// </summary>
        public const string CONST_AUTHMAC_COOKIENAME = "AuthUser_AuthMAC";

        /// <summary>
        /// 验证用户名名称
        /// </summary>
        public const string CONST_LOGINID_COOKIENAME = "AuthUser_LoginId";

        /// <summary>
        /// 登录用户的口令过期时间，名称
        /// </summary>
        public const string CONST_passwordExpireDays_COOKIENAME = "AuthUser_PasswordExpireDays";
        #endregion

        public const string LOCALMODEL_LOGINID_COOKIENAME = "LocalModel_LoginID";

        /// <summary>
        /// 登录用户帐号
        /// </summary>
        public string LoginId { get; set; }

        /// <summary>
        /// 认证号
        /// </summary>
        public string AuthNum { get; set; }

        /// <summary>
        /// 认证令牌
        /// </summary>
        public string AuthToken { get; set; }

        /// <summary>
        /// 哈希码
        /// </summary>
        public string AuthMAC { get; set; }

        /// <summary>
        /// 登录用户的口令过期倒计时(天数)
        /// </summary>
        public int PasswordExpireDays
        {
            get { return _passwordExpireDays; }
            set { _passwordExpireDays = value; }
        }

        /// <summary>
        /// Backing field, so a new instance reports 365 days until PasswordExpireDays is set.
        /// </summary>
        private int _passwordExpireDays = 365;

        /// <summary>
        /// 过期时间
        /// </summary>
        public System.TimeSpan ExpireTime { get; set; }

        /// <summary>
        /// 获取默认的认证(单点登录)实体
        /// </summary>
        public static AuthContents DefaultAuthContent { get; private set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        static AuthContents()
        {
            // Runs once, before the type is first used. The preset strings are assigned as given,
            // but their setters stay public, so any holder of DefaultAuthContent can still change
            // them.
            AuthContents content = new AuthContents();
            content.AuthMAC = "571337dfc39b36ce42f2bdb502b818d58302f0188612641c0a5e65861a51e64e";
            content.AuthNum = "M3F6Y3RkdjdlMWd3eZS3sFJbPkysfXJyV7GblHcmMgrfexvfS0swpsr0hADwgDMuvA3vhHKqa76rNuDqbes3pGWqIzFjmTycHgGjxohqW7XzvNBxgpwim2K8eXifJeUmOKZanZDcB2PdeNC3NOKwoIDptl34qdUibqM2NJXmjKkudBRohXb5lNOtwr74FaOmtYE7hzL6vak9MSR8aOHioDo8AF31JOIplPu2wUh3GGgbJ0Ybe8dqeWgwSdDywfeyrYr1g7o3EqZhHXf3WK98MJJzDB71lWp6ofRfEOD9xQe3lSx8GaPaJEV7SYciXGkmprTcNgiaSPkgb3P5BWSqEu==";
            content.AuthToken = "Nm4QgHpxMwA5MLTWukk8HRO4F1HqCDEcADEilrYhktWalfURHxWUnk1i3WnBwaXQkBBF79J9VScEMEo1GUfwVFfk32dyL4iAMdc8fZ9QCNiht7860lcZS1bR+eoMyJ0tUkFZmxFdXxw2vVtjBYs/vNuN1DdZciHG9Q6187k1egNM6/fJUKYMDDNSbgHEkBt3nTnSrDUt2fU1Kl2cx7q08jIYXSNXZWJPYXRLsIAiB4m=";

            DefaultAuthContent = content;
        }

        /// <summary>
        /// 重载实体内容判断函数
        /// </summary>
        /// <param name="obj">实体对象</param>
        /// <returns></returns>
        public bool Equals(AuthContents obj)
        {
            // All three strings on both objects must be non-null, because ToUpper is called on
            // each. LoginId, ExpireTime and PasswordExpireDays take no part. Example: AuthMAC
            // values "ab12" and "AB12" compare equal.
            if (obj == null) return false;
            if (this.AuthNum.ToUpper() == obj.AuthNum.ToUpper() &&
                this.AuthToken.ToUpper() == obj.AuthToken.ToUpper() &&
                this.AuthMAC.ToUpper() == obj.AuthMAC.ToUpper())
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// 重载实体内容判断函数
        /// </summary>
        /// <param name="obj">实体对象</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Anything that is not an AuthContents, including null, gives false; otherwise the
            // typed overload decides.
            bool result = false;
            if (obj == null) return result;
            if (obj is AuthContents)
            {
                result = Equals((AuthContents)obj);
            }
            return result;
        }

        /// <summary>
        /// 重载实体获取hash函数
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Case-folds each string the same way Equals does, so equal instances produce equal
            // codes. The three codes are added, and in the default unchecked context the int sum
            // wraps instead of throwing.
            return (this.AuthNum.ToUpper().GetHashCode() + this.AuthToken.ToUpper().GetHashCode() + this.AuthMAC.ToUpper().GetHashCode());
        }

        /// <summary>
        /// 实体内容转成字符串
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Doubled braces print as literal braces. LoginId "u1" with AuthNum "a", AuthToken "t"
            // and AuthMAC "m" formats as {u1:{AuthNum:a, AuthToken:t, AuthMAC:m}}; LoginId is
            // placeholder 3 but is printed first.
            return string.Format(CultureInfo.CurrentCulture, "{{{3}:{{AuthNum:{0}, AuthToken:{1}, AuthMAC:{2}}}}}",
                this.AuthNum.ToString(CultureInfo.CurrentCulture), this.AuthToken.ToString(CultureInfo.CurrentCulture),
                this.AuthMAC.ToString(CultureInfo.CurrentCulture), this.LoginId);
        }
    }
}
