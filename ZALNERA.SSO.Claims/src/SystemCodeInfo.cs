/*
 * Describes one system a user may open: its code, display name, URL, sort order and whether it is
 * shown.
 */
namespace ZALNERA.SSO.Claims
{
    /// <summary>
    /// 可访问的系统
    /// </summary>
    public class SystemCodeInfo
    {
        public string SystemCode { get; set; }
        public string Name { get; set; }
        public string SystemURL { get; set; }
        public int OrderIndex { get; set; }
        public bool Display { get; set; }
    }
}
