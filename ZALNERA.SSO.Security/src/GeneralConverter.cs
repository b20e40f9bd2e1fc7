using System;
using System.Text;

namespace ZALNERA.SSO.Security
{
    /// <summary>
    /// 通用String转换
    /// </summary>
    public class GeneralConverter
    {
        private static readonly ZALNERA.SSO.Utility.Logging.ILogger logger = ZALNERA.SSO.Utility.Logging.LogManager.GetLogger(typeof(AuthTokenFacade));
        /// <summary>
        /// Converts a value to a byte array of at most the given length.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <param name="length">The maximum number of bytes.</param>
        /// <returns></returns>
        public static byte[] GetBytes(int value, int length)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            if (bytes.Length > length)
            {
                byte[] l = new byte[length];
                Array.Copy(bytes, 0, l, 0, length);
                return l;
            }
            return bytes;
        }

        public static int ToInt32(byte[] value)
        {
            byte[] l = new byte[value.Length + (value.Length % 4 == 0 ? 0 : (4 - (value.Length % 4)))];
            Array.Copy(value, 0, l, 0, value.Length);
            return BitConverter.ToInt32(l, 0);
        }

        /// <summary>
        /// 解码Base64
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static byte[] FromBase64String(string s)
        {            
            if (string.IsNullOrEmpty(s))
            {
                return new byte[0];
            }
            try
            {
                return Convert.FromBase64String(s);
            }
            catch (FormatException ex)
            {
                logger.Error(string.Format("解密字符串的格式错误：{0}", s), ex);
            }
            catch (Exception ex)
            {
                logger.Error(string.Format("解密字符串时出现错误：{0}", s), ex);
            }
            return new byte[0];
        }

        /// <summary>
        /// 编码Base64
        /// </summary>
        /// <param name="inArray"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">inArray是NULL</exception>
        public static string ToBase64String(byte[] inArray)
        {
            return Convert.ToBase64String(inArray);
        }

        /// <summary>
        /// 获取字节数组
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static byte[] GetUTF8Bytes(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// 获取UTF-8编码字符串
        /// </summary>
        /// <param name="inArray"></param>
        /// <returns></returns>
        public static string GetUTF8String(byte[] inArray)
        {
            return Encoding.UTF8.GetString(inArray);
        }

        /// <summary>
        /// 普通值转Base64
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string StringToBase64String(String value)
        {
            Byte[] bytes = Encoding.UTF8.GetBytes(value);
            int outLength = (int)(Math.Ceiling(((double)bytes.Length) / 3) * 4);
            Char[] chars = new Char[outLength];
            Convert.ToBase64CharArray(bytes, 0, bytes.Length, chars, 0);
            return new string(chars);
        }

        /// <summary>
        /// Base64转普通值
        /// </summary>
        /// <param name="base64"></param>
        /// <returns></returns>
        public static string Base64StringToString(string base64)
        {
            Char[] chars = base64.ToCharArray();
            Byte[] bytes = Convert.FromBase64CharArray(chars, 0, chars.Length);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
