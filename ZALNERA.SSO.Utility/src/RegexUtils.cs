/*
 * Wraps Regex.IsMatch to test whether any part of the input matches a pattern, with optional
 * RegexOptions.
 */
using System.Text.RegularExpressions;

namespace ZALNERA.SSO.Utility
{
    /// <summary>
    /// 正则表达式工具
    /// </summary>
    public static class RegexUtils
    {
        /// <summary>
        /// 输入中是否含有与正则表达式匹配的内容
        /// </summary>
        public static bool ContainsRegex(string input, string pattern, RegexOptions options = RegexOptions.None)
        {
            // Matches anywhere in the input unless the pattern anchors itself; a null input or
            // pattern throws ArgumentNullException.
            return Regex.IsMatch(input, pattern, options);
        }
    }
}
