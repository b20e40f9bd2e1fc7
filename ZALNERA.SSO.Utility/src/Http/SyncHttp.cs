/*
 * Performs a blocking GET and returns the response body as text, optionally connecting to a given
 * address while still presenting the URL's host name.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ZALNERA.SSO.Utility.Http
{
    /// <summary>
    /// 同步HTTP请求
    /// </summary>
    public static class SyncHttp
    {
        /// <summary>
        /// 发送GET请求，返回应答内容
        /// </summary>
        /// <param name="url">地址</param>
        /// <param name="queryString">查询字符串</param>
        /// <param name="webIP">连接的服务器地址，为空时按URL的主机名连接；请求仍带URL的主机名</param>
        /// <returns></returns>
        public static string HttpGet(string url, string queryString, string webIP = null)
        {
            // queryString is appended unencoded after a '?', so url should carry no query of its
            // own.
            var uri = new Uri(string.IsNullOrEmpty(queryString) ? url : url + "?" + queryString);
            // Only the host is swapped; scheme, port, path and query stay, and request.Host then
            // puts the original host and port into the Host header.
            var target = string.IsNullOrEmpty(webIP) ? uri : new UriBuilder(uri) { Host = webIP }.Uri;
            var request = (HttpWebRequest)WebRequest.Create(target);
            request.Host = uri.Authority;
            // Non-success status codes raise WebException from GetResponse, and the body is
            // decoded as UTF-8 whatever charset the server declares.
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
