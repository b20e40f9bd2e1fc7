/*
 * Holds one shared instance that reports whether local mode is switched on in Setting.xml.
 */
namespace ZALNERA.SSO.Utility
{
    /// <summary>
    /// 本地模式：业务系统不经单点登录服务器，自己验证用户（Setting.xml 的 LocalModel/@Enabled）
    /// </summary>
    public class SsoLocalModelManager
    {
        private static readonly SsoLocalModelManager _instance = new SsoLocalModelManager();

        public static SsoLocalModelManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// 是否为本地模式
        /// </summary>
        public bool IsLocalModel()
        {
            // The flag is read through SSOSettings.Instance on each call, so a file edit takes
            // effect without a restart; a missing attribute means off.
            return SSOSettings.Instance.Value("LocalModel/@Enabled").Trim().ToLower() == "true";
        }
    }
}
