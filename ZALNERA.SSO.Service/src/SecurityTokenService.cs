/*
 * Builds a claims principal from login input and runs it through the configured authentication and
 * authorization managers. The full ValidateUser overload first requires the user to exist in the
 * user store, then authenticates, then checks access, and only then issues AuthContents for the
 * cookie layer. Each step reports its outcome through the out ValidateCode. The two lighter
 * overloads only authenticate, and one of them turns the code into a user-facing message.
 */
using System;
using System.Text;
using ZALNERA.SSO.Claims;
using ZALNERA.SSO.Security;
using ZALNERA.SSO.Tokens;
using System.Web;
using ZALNERA.SSO.Utility;

namespace ZALNERA.SSO.Service
{
    public class SecurityTokenService
    {
        private static readonly Utility.Logging.ILogger logger = Utility.Logging.LogManager.GetLogger(typeof(SecurityTokenService));

        /// <summary>
        /// 域账户认证有效性 
        /// 1.如果验证通过，需要造认证凭据的cookie
        /// 2.并且颁发SecurityToken
        /// 3.并且造授权凭据的cookie
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static AuthContents ValidateUser(string domain, string username, string password, string systemCode, string challengeNumber, out ValidateCode validateCode, params object[] thirdData)
        {
            // Empty or null credentials throw before any lookup, so callers must validate input
            // first if they want a ValidateCode instead of an exception.
            if (string.IsNullOrEmpty(username))
                throw new ArgumentException("username");

            if (string.IsNullOrEmpty(password))
                throw new ArgumentException("password");

            ClaimsIdentity claimsIdentity = new ClaimsIdentity();
            claimsIdentity.Domain = domain;
            claimsIdentity.UserName = username;
            claimsIdentity.Password = password;
            claimsIdentity.LogonTime = DateTime.Now;

            var userService = new Management.BLL.UserService();
            var entity = userService.GetUser(username);
            // An unknown user returns null with UserIsNull before the authentication manager is
            // ever called.
            if(entity == null)
            {
                validateCode = ValidateCode.UserIsNull;  // 前台展示密码错误
                return null;
            }
            
            // The display name is URL-encoded as UTF-8, so non-ASCII names survive being carried
            // in cookies or query strings.
            claimsIdentity.RealName = HttpUtility.UrlEncode(entity.UserName, Encoding.UTF8);

            ClaimsPrincipal claimsPrincipal = new ClaimsPrincipal(claimsIdentity);
            claimsPrincipal.SystemCode = systemCode;
            claimsPrincipal.ChallengeNumer = challengeNumber;

            DateTime clientDate = DateTime.Now;
            // Only thirdData[0] is read, as the client's date. A missing value or one DateTime
            // cannot parse leaves the server time in place, so the login still proceeds.
            if (thirdData != null && thirdData.Length > 0 && thirdData[0] != null)
            {
                DateTime parsedDate;
                if (DateTime.TryParse(thirdData[0].ToString(), out parsedDate)) clientDate = parsedDate; // 解析客户端时间，如果解析不了也没太关系，同时考虑客户端能相信的认识
            }


            claimsPrincipal.ClientDate = clientDate;


            bool authenticated = ServiceConfiguration.Instance.AuthenticationManager.Authenticate(claimsPrincipal, out validateCode);
            if (!authenticated)
            {
                return null;
            }

            // CheckAccess overwrites validateCode, so after a successful authentication the caller
            // sees the authorization result.
            authenticated = ServiceConfiguration.Instance.AuthorizationManager.CheckAccess(claimsPrincipal, out validateCode);
            if (!authenticated)
            {
                return null;
            }

            AuthContents authContents = ServiceConfiguration.Instance.AuthorizationManager.GenerateSecurityToken(claimsPrincipal);
            // 这是为了在创建cookies时依然带着登录名
            authContents.LoginId = username;
            authContents.PasswordExpireDays = claimsPrincipal.Identity.PasswordExpireDays;
            return authContents;
        }

        /// <summary>
        /// Only authenticates, with no domain, system code or access check. The return value comes
        /// from Authenticate alone, and the switch only chooses the message. Codes not listed, such
        /// as Pass, leave message as an empty string.
        /// </summary>
        public static bool ValidateUserByLocalModel(string username, string password,out string message)
        {
            ValidateCode validateCode = default(ValidateCode);
            if (string.IsNullOrEmpty(username))
                throw new ArgumentException("username");

            if (string.IsNullOrEmpty(password))
                throw new ArgumentException("password");

            ClaimsIdentity claimsIdentity = new ClaimsIdentity();
            claimsIdentity.UserName = username;
            claimsIdentity.Password = password;
            claimsIdentity.LogonTime = DateTime.Now;

            ClaimsPrincipal claimsPrincipal = new ClaimsPrincipal(claimsIdentity);
            claimsPrincipal.ClientDate = DateTime.Now;


            bool authenticated = ServiceConfiguration.Instance.AuthenticationManager.Authenticate(claimsPrincipal, out validateCode);
            message = "";
            switch (validateCode)
            {
                case ValidateCode.PwdError:
                    message = "用户名或密码错误";
                    break;
                case ValidateCode.UserIsNull:
                    message = "用户不存在，请与账号管理员联系。（0x6502）";//前台提现密码错误
                    break;
                case ValidateCode.UserNotExsit:
                    message = "用户不存在，请与账号管理员联系。（0x6501）";
                    break;
                case ValidateCode.UserIsDisable:
                    message = "用户被禁用，请联系管理员";
                    break;
                case ValidateCode.MWOverdue:
                    message = "账户已经过期，请联系管理员";
                    break;
                case ValidateCode.MustChangeBeforeLogon:
                    // The message depends on whether the supplied password equals a fixed literal;
                    // either way the outcome stays MustChangeBeforeLogon.
                    if (password == "123321")
                    {
                        message = "您的密码仍然为初始密码,根据集团信息密码安全规定，您必须修改密码之后才能访问业务系统。";
                    }
                    else
                    {
                        message = "您的密码已经过期，需要修改密码后才能重新登录";
                    }
                    break;
                case ValidateCode.Overdue:
                    message = "您的密码已经过期，需要修改密码后才能重新登录";
                    break;
                case ValidateCode.ThreadError:
                    message = "登录时发生错误，请联系系统管理员。";
                    break;
                case ValidateCode.NoRights:
                    message = "您没有访问该系统的权限";
                    break;
            }
            
            return authenticated;
        }


        /// <summary>
        /// The minimal path: no user pre-lookup, no client date from the caller, no authorization
        /// and no token, so it suits credential checks that must not create a session.
        /// </summary>
        public static bool ValidateUser(string username, string password, out ValidateCode validateCode)
        {
            if (string.IsNullOrEmpty(username))
                throw new ArgumentException("username");

            if (string.IsNullOrEmpty(password))
                throw new ArgumentException("password");

            ClaimsIdentity claimsIdentity = new ClaimsIdentity();
            claimsIdentity.UserName = username;
            claimsIdentity.Password = password;
            claimsIdentity.LogonTime = DateTime.Now;

            ClaimsPrincipal claimsPrincipal = new ClaimsPrincipal(claimsIdentity);
            claimsPrincipal.ClientDate = DateTime.Now;

            return ServiceConfiguration.Instance.AuthenticationManager.Authenticate(claimsPrincipal, out validateCode);
        }
    }
}
