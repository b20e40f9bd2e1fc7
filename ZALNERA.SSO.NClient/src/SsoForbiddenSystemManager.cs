/*
 * Tells a business system to switch its forbidden flag by sending a signed GET to its
 * updateIsForbidden.axd handler. All three overloads build the same sign that
 * SsoForbiddenSystemHttpHandler checks: the MD5 of "true" or "false", the current local time, and
 * Key2. They differ in how they choose the base URL and in whether they pass webIP to
 * SyncHttp.HttpGet. Any exception becomes the returned text. A localized NullReferenceException
 * message is replaced with a hint that the handler may be missing from web.config.
 */
using ZALNERA.SSO.Security;
using ZALNERA.SSO.Security.KeyGenerator;
using ZALNERA.SSO.Utility;
using ZALNERA.SSO.Utility.Http;
using ZALNERA.SSO.Utility.Helpers;
using System;
using System.IO;

namespace ZALNERA.SSO.NClient
{
    /// <summary>
    /// 安全工具类
    /// </summary>
    public class SsoForbiddenSystemManager
    {
        /// <summary>
        /// 在客户端根据路径禁用系统
        /// </summary>
        /// <param name="isforbidden"></param>
        /// <param name="SystemURL"></param>
        /// <returns></returns>
        public static string EditForbiddenSystemOnClient(bool isforbidden, string SystemURL )
        {
            string result = "" ;
            try
            {
                string isforbidden1 = "";
                if (isforbidden)
                {
                    isforbidden1 = "true";
                }
                else
                {
                    isforbidden1 = "false";
                }

                // The receiver accepts this timestamp only within five minutes of its own clock,
                // so the two servers' clocks must agree that closely.
                string logontime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string sign = MD5Helper.GetMD5(isforbidden1 + logontime + SSOSettings.Instance.Key2);
                string port = "";
                Uri aUri = new Uri(SystemURL);
                // The port is kept only when it is not the scheme default. For example, 8080 gives
                // ":8080" and 443 on https gives nothing.
                if (!aUri.IsDefaultPort)
                {
                    port = ":" + aUri.Port.ToString();
                }
                // Only the scheme, host and port of SystemURL are kept, so any path it contains is
                // dropped. The query is passed as a separate argument.
                result= SyncHttp.HttpGet(aUri.Scheme + "://" + aUri.Host + port + "/updateIsForbidden.axd",
                    "isForbidden=" + isforbidden1 + "&sign=" + sign + "&sdate=" + logontime);
                
            }
            catch (Exception ex)
            {
                result = ex.Message;
            }
            if (result == "未将对象引用设置到对象的实例。")
            {
                result = "禁用系统设置未同步到业务系统，可能因为业务系统的webconfig文件未配置对应的Handler";
            }
            return result;
        }


        /// <summary>
        /// 在客户端根据路径禁用系统
        /// </summary>
        /// <param name="isforbidden"></param>
        /// <param name="SystemURL"></param>
        /// <param name="SystemRootUrl"></param>
        /// <returns></returns>
        public static string EditForbiddenSystemOnClient(bool isforbidden, string SystemURL, string SystemRootUrl)
        {
            string result = "";
            try
            {
                string isforbidden1 = "";
                if (isforbidden)
                {
                    isforbidden1 = "true";
                }
                else
                {
                    isforbidden1 = "false";
                }

                string logontime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string sign = MD5Helper.GetMD5(isforbidden1 + logontime + SSOSettings.Instance.Key2);
                string port = "";
                // SystemURL is parsed even when a root URL is given, so an invalid SystemURL fails
                // the call in either case.
                Uri aUri = new Uri(SystemURL);
                if (!aUri.IsDefaultPort)
                {
                    port = ":" + aUri.Port.ToString();
                }

                string theSystemRootUrl = "";
                if (!string.IsNullOrEmpty(SystemRootUrl))
                {
                    // TrimEnd removes every trailing '/', so a root ending in "/app/" becomes one
                    // ending in "/app" before the handler path is added.
                    if (SystemRootUrl.EndsWith("/"))
                    {
                        theSystemRootUrl = SystemRootUrl.TrimEnd('/');
                    }
                    else
                    {
                        theSystemRootUrl = SystemRootUrl;
                    }
                }
                else
                {
                    theSystemRootUrl = aUri.Scheme + "://" + aUri.Host + port;
                }


                // aURL is only for the log. The request itself passes the path and the query
                // separately.
                string aURL = theSystemRootUrl + "/updateIsForbidden.axd?isForbidden=" + isforbidden1 + "&sign=" + sign + "&sdate=" + logontime;

                WriteLog("禁用系统操作请求URL:" + aURL);
                result = SyncHttp.HttpGet(theSystemRootUrl + "/updateIsForbidden.axd",
                    "isForbidden=" + isforbidden1 + "&sign=" + sign + "&sdate=" + logontime);
                WriteLog("禁用系统操作"+result + ":" + aURL);
            }
            catch (Exception ex)
            {
                result = ex.Message;
            }
            if (result == "未将对象引用设置到对象的实例。")
            {
                result = "禁用系统设置未同步到业务系统，可能因为业务系统的webconfig文件未配置对应的Handler";
            }
            return result;
        }

        /// <summary>
        /// 在客户端根据路径禁用系统
        /// </summary>
        /// <param name="isforbidden"></param>
        /// <param name="SystemURL"></param>
        /// <param name="SystemRootUrl"></param>
        /// <param name="webIP"></param>
        /// <returns></returns>
        public static string EditForbiddenSystemOnClient(bool isforbidden, string SystemURL, string SystemRootUrl,string webIP)
        {
            string result = "";
            try
            {
                string isforbidden1 = "";
                if (isforbidden)
                {
                    isforbidden1 = "true";
                }
                else
                {
                    isforbidden1 = "false";
                }

                string logontime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string sign = MD5Helper.GetMD5(isforbidden1 + logontime + SSOSettings.Instance.Key2);
                string port = "";
                Uri aUri = new Uri(SystemURL);
              
                if (!aUri.IsDefaultPort)
                {
                    port = ":" + aUri.Port.ToString();
                }

                string theSystemRootUrl = "";
                if (!string.IsNullOrEmpty(SystemRootUrl))
                {
                    if (SystemRootUrl.EndsWith("/"))
                    {
                        theSystemRootUrl = SystemRootUrl.TrimEnd('/');
                    }
                    else
                    {
                        theSystemRootUrl = SystemRootUrl;
                    }
                }
                else
                {
                    theSystemRootUrl = aUri.Scheme + "://" + aUri.Host + port;
                }


                string aURL = theSystemRootUrl + "/updateIsForbidden.axd?isForbidden=" + isforbidden1 + "&sign=" + sign + "&sdate=" + logontime;

                WriteLog("禁用系统操作请求URL:" + aURL);
                // This overload differs from the previous one only in handing webIP to
                // SyncHttp.HttpGet.
                result = SyncHttp.HttpGet(theSystemRootUrl + "/updateIsForbidden.axd",
                    "isForbidden=" + isforbidden1 + "&sign=" + sign + "&sdate=" + logontime,webIP);

                WriteLog("禁用系统操作" + result + ":" + aURL);
            }
            catch (Exception ex)
            {
                result = ex.Message;
            }
            if (result == "未将对象引用设置到对象的实例。")
            {
                result = "禁用系统设置未同步到业务系统，可能因为业务系统的webconfig文件未配置对应的Handler";
            }
            return result;
        }

        /// <summary>
        /// Appends to one file per day under the application's log folder. The file is named with
        /// ToLongDateString, so the name follows the current culture. CreateDirectory does nothing
        /// if the folder already exists. FileShare.ReadWrite lets other writers keep the same file
        /// open.
        /// </summary>
        private static void WriteLog(string content)
        {
            string filedir = AppDomain.CurrentDomain.BaseDirectory + "log/";
            string file = "Forbidden_"+DateTime.Now.ToLongDateString() + "_log.txt";

            FileInfo logFile = new FileInfo(filedir + file);
            Directory.CreateDirectory(filedir);
            using (FileStream fs = logFile.Open(FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                StreamWriter wr = new StreamWriter(fs);
                wr.BaseStream.Seek(0, SeekOrigin.End);
                wr.WriteLine("发生时间(" + DateTime.Now.ToString() + "):" + content);
                wr.WriteLine();
                wr.Flush();
                wr.Close();
                fs.Close();
            }
        }
    }
}
