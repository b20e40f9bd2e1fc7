/*
 * Holds the user name, remember-me flag and password that VisitorCookie reads from and writes to
 * the login cookie; the password is filled only when RememberMe is true.
 */
namespace ZALNERA.SSO.Service {
    public class LoginUserInfo {
        private string _userName;
        /// <summary>
        /// 用户名
        /// </summary>
        public string UserName {
            get { return _userName; }
            set { _userName = value; }
        }

        private string _password;
        /// <summary>
        /// 密码，兼容以前的记住密码技术
        /// </summary>
        public string Password {
            get { return _password; }
            set { _password = value; }
        }

        private bool _rememberMe;
        /// <summary>
        /// 是否记住密码
        /// </summary>
        public bool RememberMe {
            get { return _rememberMe; }
            set { _rememberMe = value; }
        }
    }
}
