namespace ZALNERA.SSO.Tokens
{
    /// <summary>
    /// 本地模式的数据库验证处理器，由 Setting.xml 的 LocalModel/DBAssemblyDefinition 指定
    /// </summary>
    public class LocalModelDBValidationHandler
    {
    }
}
