/*
 * Attaches display text to enum members and reads it back, falling back to the member's name when
 * no text is set.
 */
using System;

namespace ZALNERA.SSO.Utility.Enums
{
    /// <summary>
    /// 枚举项的描述
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumDescriptor : Attribute
    {
        /// <summary>
        /// 描述文字
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 取得枚举项的描述，没有描述时返回枚举项名称
        /// </summary>
        /// <param name="value">枚举项</param>
        /// <returns></returns>
        public static string GetDescription(Enum value)
        {
            // For a value that matches no member, such as (ValidateCode)99, ToString gives "99",
            // GetField finds nothing and that number text is returned.
            var field = value.GetType().GetField(value.ToString());
            var descriptor = field == null ? null : (EnumDescriptor)GetCustomAttribute(field, typeof(EnumDescriptor));
            return descriptor == null ? value.ToString() : descriptor.Description;
        }
    }
}
