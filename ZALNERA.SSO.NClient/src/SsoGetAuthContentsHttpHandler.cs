/*
 * Issues authentication-cookie values for a given userID to a caller that signs the request with
 * the MD5 of userID, sdate and Key2, where sdate is within five minutes. It builds a name/value
 * payload for this system's code, serializes it with QueryStringHelper.MakeUrl, and encrypts it
 * through AuthTokenFacade against a newly generated client verify code. It writes the resulting
 * values as plain text, under the same cookie names that ClaimsPrincipalManager checks. Any
 * failure produces an empty plain-text body.
 */
using System;
using System.Collections.Specialized;
using System.Text;
using System.Web;
using System.Web.SessionState;
using ZALNERA.SSO.Security;
using KeyGenerator = ZALNERA.SSO.Security.KeyGenerator;
using ZALNERA.SSO.Utility;
using ZALNERA.SSO.Utility.Helpers;
using ZALNERA.SSO.Utility.Logging;

namespace ZALNERA.SSO.NClient
{
    /// <summary>
    /// 生成新的登录票据信息（支队CAS端其作用）
    /// </summary>
    public sealed class SsoGetAuthContentsHttpHandler : IHttpHandler, IRequiresSessionState
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(SsoGetAuthContentsHttpHandler));

        #region IHttpHandler Members

        /// <summary>
        /// 是否可重用
        /// </summary>
        bool IHttpHandler.IsReusable
        {
            get { return true; }
        }

        /// <summary>
        /// 处理请求
        /// </summary>
        /// <param name="context"></param>
        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            try
            {
                string url = context.Request.Url.AbsoluteUri;
                //获取用户名：通过URL参数获取
                string loginId = context.Request.QueryString["userID"];

                if (string.IsNullOrEmpty(loginId))
                {
                    logger.Error("参数用户名 userID 为空");
                    context.Response.ContentType = "text/plain";
                    context.Response.Write("");
                    context.Response.End();
                }

                logger.Error("参数用户名为:" + loginId);
                //调用方须以Key2签名：sign为userID+sdate+Key2的MD5，sdate须在5分钟之内
                string sdate = context.Request.QueryString["sdate"];
                DateTime signDate;
                // TryParse runs before the range and sign checks, so unreadable dates stop there.
                // The sign covers the raw sdate text exactly as it was received.
                if (!DateTime.TryParse(sdate, out signDate) || signDate < DateTime.Now.AddMinutes(-5) || signDate > DateTime.Now.AddMinutes(5)
                    || context.Request.QueryString["sign"] != MD5Helper.GetMD5(loginId + sdate + SSOSettings.Instance.Key2))
                {
                    logger.Error("签名错误或时间无效，不生成票据");
                    context.Response.ContentType = "text/plain";
                    context.Response.Write("");
                    context.Response.End();
                    return;
                }
   
                // Each call generates a new client verify code, and its Base64 form is the key
                // material that Encrypt binds the token to.
                var clientVerifyCode = KeyGenerator.BytesGenerator.GeneratorCR1();
                var clientVerifyCodeBase64String = GeneralConverter.ToBase64String(clientVerifyCode);

                //Cookie内容填充
                var contents = new NameValueCollection();
                //CAS对应的用户标识为用GUID
                contents["systemCodes"] = string.Format("{0},,,0,", SSOSettings.Instance.SystemCode);
                contents["logonUserID"] = loginId;
                contents["logonTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                contents["lastAccessTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                contents["expireTime"] = "00:00:00";
                // -1 is the same value ClaimsAuthorizationHttpModule writes when no
                // password-expiry warning is due.
                contents["passwordExpireDays"] = "-1";

                string encryptResult = QueryStringHelper.MakeUrl(contents);

                AuthTokenFacade auth = new AuthTokenFacade();
                AuthContents ret = auth.Encrypt(encryptResult, clientVerifyCodeBase64String);
                ret.LoginId = loginId;
                if (ret != null)
                {
                    var sb = new StringBuilder();
                    // The output has the form
                    // "AuthUser_AuthNum:n;AuthUser_AuthToken:t;AuthUser_AuthMAC:m;AuthUser_LoginId:id".
                    // The last pair has no trailing ';'.
                    sb.AppendFormat("{0}:{1};", "AuthUser_AuthNum", ret.AuthNum);
                    sb.AppendFormat("{0}:{1};", "AuthUser_AuthToken", ret.AuthToken);
                    sb.AppendFormat("{0}:{1};", "AuthUser_AuthMAC", ret.AuthMAC);
                    sb.AppendFormat("{0}:{1}", "AuthUser_LoginId", ret.LoginId);

                    context.Response.ContentType = "text/plain";
                    context.Response.Write(sb);
                    context.Response.End();
                   
                }
            }
            catch (Exception ex)
            {
                logger.Error("生成Cookie时出现错误", ex);

                context.Response.ContentType = "text/plain";
                context.Response.Write("");
                context.Response.End();
            }
        }

        #endregion

    }
} 
