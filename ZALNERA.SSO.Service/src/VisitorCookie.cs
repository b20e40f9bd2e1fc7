/*
 * Keeps a visitor's login details in the wd_sso_user cookie across visits. Construction
 * immediately reads and decrypts the request cookie into UserInfo, and SaveInfo writes UserInfo
 * back as an encrypted cookie that lasts two weeks, so both need HttpContext.Current. The stored
 * text has the form UserName:RememberMe:Password; it is protected with MachineKey and then
 * Base64-encoded. A TripleDES fallback still reads cookies written in an older format.
 */
using System;
using System.Web;
using System.Web.Security;
using ZALNERA.SSO.Security;

namespace ZALNERA.SSO.Service {
    public class VisitorCookie {
        const string _cookieName = "wd_sso_user";

        /// <summary>
        /// The text parsed when there is no cookie or it cannot be decrypted; it yields an empty
        /// name and RememberMe false.
        /// </summary>
        const string _defaultUserInfo = ":false:";

        private const string spliter = ":";

        private LoginUserInfo userInfo;
        public LoginUserInfo UserInfo {
            get {
                return userInfo;
            }
            set {
                userInfo = value;
            }
        }

        /// <summary>
        /// Key and IV used only by the TripleDES fallback in Decrypt.
        /// </summary>
        byte[] _key = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        byte[] _iv = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public VisitorCookie() {
            Init();
        }

        public void Init() {
            GetCookieUser();
        }

        /// <summary>
        /// 保存cookie
        /// </summary>
        public void SaveInfo() {
            SetCookieUser();
        }

        private void GetCookieUser() {
            userInfo = new LoginUserInfo();

            var usercookie = GetCookie();
            if (!string.IsNullOrEmpty(usercookie)) {
                usercookie = Decrypt(usercookie);
            } else {
                usercookie = _defaultUserInfo;
            }

            if (!string.IsNullOrEmpty(usercookie)) {

                // The limit of 3 keeps any colons in the password inside the last part;
                // "alice:True:pa:ss" gives alice, True and pa:ss. Any other count of parts leaves
                // UserInfo at its defaults.
                var user = usercookie.Split(new char[] { ':' }, 3);
                if (user.Length == 3) {
                    userInfo.UserName = user[0];
                    // Parses the text that bool.ToString wrote, True or False.
                    userInfo.RememberMe = bool.Parse(user[1]);
                    if (userInfo.RememberMe) {
                        userInfo.Password = user[2];

                        if (!string.IsNullOrEmpty(userInfo.Password)) {
                            // Strips trailing NUL characters from the stored password.
                            userInfo.Password = userInfo.Password.TrimEnd('\0');
                        }
                    } else {
                        userInfo.Password = "";
                    }
                }
            }


        }

        private void SetCookieUser() {

            // The password is appended only when RememberMe is set, matching the reader, which
            // takes the third part only in that case.
            var thevaluestr = userInfo.UserName + spliter + userInfo.RememberMe + spliter;
            if (userInfo.RememberMe) {
                thevaluestr += userInfo.Password;
            }

            var value = Encrypt(thevaluestr);
            SetCookie(value, new TimeSpan(14, 0, 0, 0));//保存2周
        }

        private string Encrypt(string value) {
            try {
                var src = GeneralConverter.GetUTF8Bytes(value);
                // Using the cookie name as the purpose means only data protected with this same
                // purpose can be unprotected here. Any failure returns an empty string, which is
                // still saved and is later read back as no cookie.
                var dest = MachineKey.Protect(src, _cookieName);
                return GeneralConverter.ToBase64String(dest);
            } catch (Exception) {
                return "";
            }
        }

        private string Decrypt(string value) {
            try {
                var src = GeneralConverter.FromBase64String(value);
                byte[] dest;
                try {
                    // Unprotect throws on data it did not protect; the exception is turned into
                    // null so that the older TripleDES format is tried next.
                    dest = MachineKey.Unprotect(src, _cookieName);
                } catch (Exception) {
                    dest = null;
                }
                if (dest == null) {
                    //读取以前格式保存的cookie
                    dest = TripleDES.Decrypt(src, _key, _iv);
                }
                return GeneralConverter.GetUTF8String(dest);
            } catch (Exception) {
                // Invalid Base64, or failure of both decryptions, yields the default text instead
                // of an exception.
                return _defaultUserInfo;
            }

        }

        /// <summary>
        /// 取得Cookie
        /// </summary>
        /// <returns></returns>
        private string GetCookie() {
            HttpContext currentContext = HttpContext.Current;
            // The Cookies indexer returns null when the request does not carry the cookie.
            if (currentContext.Request.Cookies[_cookieName] != null) {
                return currentContext.Request.Cookies[_cookieName].Value;
            }
            else
                return string.Empty;
           
        }

        /// <summary>
        ///设置Cookie
        /// </summary>
        /// <param name="value">Cookie值</param>
        /// <param name="expireTime">过期时间</param>
        private void SetCookie(string value, TimeSpan expireTime) {

            var currentContext = HttpContext.Current;
            var currentCookie = new HttpCookie(_cookieName, value);
            // A zero span leaves Expires unset, which makes a session cookie; SetCookieUser always
            // passes 14 days.
            if (expireTime != TimeSpan.Zero) {
                currentCookie.Expires = DateTime.Now.Add(expireTime);
            }
            currentContext.Response.AppendCookie(currentCookie);
        }
    }
}
