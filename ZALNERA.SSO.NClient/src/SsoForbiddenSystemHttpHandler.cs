/*
 * Receives a signed request that switches this system's forbidden flag, in the form
 * SsoForbiddenSystemManager builds. It accepts only a timestamp within five minutes of the local
 * clock, a sign equal to the MD5 of isForbidden, sdate and Key2, and the value "true" or "false"
 * in any case. It then saves the flag and updates the in-memory setting. The result text is
 * written as the whole response.
 */
using System;
using System.Linq;
using System.Web;
using ZALNERA.SSO.Utility;
using ZALNERA.SSO.Utility.Helpers;

namespace ZALNERA.SSO.NClient
{
    /// <summary>
    /// 安全问题
    /// </summary>
    public class SsoForbiddenSystemHttpHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            string isForbidden = context.Request.QueryString["isForbidden"];
            string sdate = context.Request.QueryString["sdate"];
            string sign = context.Request.QueryString["sign"];
            // A missing sdate converts to DateTime.MinValue and is rejected as an invalid time.
            // Both machines' clocks must be within five minutes of each other.
            if (Convert.ToDateTime(sdate) < DateTime.Now.AddMinutes(-5) || Convert.ToDateTime(sdate)>DateTime.Now.AddMinutes(5))
            {
                context.Response.Write("时间无效");
                context.Response.End();
                return;
            }
            string ret ="";
            // The sign is computed over the raw query-string text, so sdate must arrive exactly as
            // the sender formatted it.
            string md51 = MD5Helper.GetMD5(isForbidden+sdate + SSOSettings.Instance.Key2);
            if (sign == md51)
            {
                if (!string.IsNullOrEmpty(isForbidden) && ( isForbidden.ToLower()=="false" || isForbidden.ToLower()=="true"))
                {
                    //和业务系统判断是不是非同步的，非同步的不管
                    if (SSOSettings.Instance.IsForbidden !=Convert.ToBoolean(isForbidden))
                    {
                        try
                        {
                            SSOSettings.Instance.UpdateIsForbidden(isForbidden.ToLower());
                            ret = "OK";
                        }
                        catch (Exception ex)
                        {
                            ret = ex.Message;
                            if (ex.Message.Contains("访问被拒绝"))
                            {
                                ret = "禁用系统设置在同步到业务系统时，对setting.xml文件的访问被拒绝，文件属性可能为只读";
                            }
                        }
                        // The in-memory flag is set even when UpdateIsForbidden threw. The running
                        // process then applies the change while ret reports the error.
                        SSOSettings.Instance.IsForbidden = Convert.ToBoolean(isForbidden);
                    }
                    else
                    {
                        ret = "OK";
                    }
                    
                   
                }
                else
                {
                    ret = "参数错误";
                }
            }
            else
            {
                ret = "签名错误" ;
            }

            context.Response.Write(ret);
            context.Response.End();
        }
    }
}
