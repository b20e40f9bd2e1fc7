namespace ZALNERA.SSO.Utility.Enumerator
{
    /// <summary>
    /// 本地模式的用户来源
    /// </summary>
    public enum LocalModelType
    {
        /// <summary>
        /// 自动同步，使用密码策略
        /// </summary>
        AutoSynchronization
    }
}
