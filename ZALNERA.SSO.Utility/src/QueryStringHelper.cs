/*
 * Converts between query strings and NameValueCollection; SecurityTokenHandler serializes token
 * Values with MakeUrl.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Web;

namespace ZALNERA.SSO.Utility
{
    /// <summary>
    /// 查询字符串与键值集合的转换
    /// </summary>
    public static class QueryStringHelper
    {
        /// <summary>
        /// 解析URL或查询字符串（? 之后的部分）为键值集合，值经过URL解码
        /// </summary>
        public static NameValueCollection FromUrl(string url)
        {
            // IndexOf returns -1 when there is no '?', so Substring(0) parses the whole string;
            // otherwise everything up to the first '?' is dropped.
            return HttpUtility.ParseQueryString(url.Substring(url.IndexOf('?') + 1));
        }

        /// <summary>
        /// 把键值集合拼成查询字符串，值经过URL编码
        /// </summary>
        public static string MakeUrl(NameValueCollection values)
        {
            // Only values are URL-encoded and keys are written as they are; an empty collection
            // gives an empty string.
            return string.Join("&", values.AllKeys.Select(key => key + "=" + HttpUtility.UrlEncode(values[key])));
        }
    }
}
