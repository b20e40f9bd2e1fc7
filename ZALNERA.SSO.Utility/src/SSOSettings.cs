/*
 * Loads Setting.xml from the application base directory into an XDocument and exposes its values.
 * Instance checks the file's last write time on every access and builds a new SSOSettings when
 * that time has changed. IsForbidden, CookieDomains and ActiveDirectorySettings are parsed once
 * per load, while the string properties evaluate XPath against that load's document on each
 * access. UpdateIsForbidden writes the file under the same lock, and the next access to Instance
 * picks up the change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;

namespace ZALNERA.SSO.Utility
{
    /// <summary>
    /// 单点登录配置，读取应用程序根目录下的 Setting.xml，文件修改后重新读取
    /// </summary>
    public class SSOSettings
    {
        /// <summary>
        /// Shared by Instance and UpdateIsForbidden, so within this process a reload does not
        /// overlap a write.
        /// </summary>
        private static readonly object lockobj = new object();
        private static SSOSettings _instance;
        private readonly XDocument _document;
        private readonly DateTime _lastWriteTime;

        /// <summary>
        /// 配置文件路径
        /// </summary>
        public static string FilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setting.xml"); }
        }

        /// <summary>
        /// 当前配置
        /// </summary>
        public static SSOSettings Instance
        {
            get
            {
                lock (lockobj)
                {
                    // The cached instance is replaced whenever the file's UTC write time differs
                    // from the one recorded at load, in either direction; callers holding an older
                    // instance keep seeing its old values.
                    DateTime lastWriteTime = File.GetLastWriteTimeUtc(FilePath);
                    if (_instance == null || _instance._lastWriteTime != lastWriteTime)
                    {
                        _instance = new SSOSettings(lastWriteTime);
                    }
                    return _instance;
                }
            }
        }

        private SSOSettings(DateTime lastWriteTime)
        {
            _lastWriteTime = lastWriteTime;
            _document = XDocument.Load(FilePath);
            // Only the text "true", in any case and with surrounding spaces, counts as forbidden;
            // a missing element yields "" and so false.
            IsForbidden = Value("IsForbidden").Trim().ToLower() == "true";
            CookieDomains = new Dictionary<string, CookieDomain>();
            foreach (XElement item in _document.XPathSelectElements("/Settings/CookieDomains/CookieDomain"))
            {
                CookieDomain domain = new CookieDomain
                {
                    Name = (string)item.Attribute("Name"),
                    Regex = (string)item.Attribute("Regex"),
                    LoginUrl = (string)item.Attribute("LoginUrl"),
                    CrossdomainUrl = (string)item.Attribute("CrossdomainUrl")
                };
                // A later CookieDomain with the same Name replaces an earlier one. An element
                // without a Name attribute gives a null key, which Dictionary rejects with an
                // exception that aborts the load.
                CookieDomains[domain.Name] = domain;
            }
            ActiveDirectorySettings = new ActiveDirectoryConfiguration
            {
                Server = Value("ActiveDirectory/@Server"),
                Domain = Value("ActiveDirectory/@Domain"),
                DirectoryPath = Value("ActiveDirectory/@DirectoryPath"),
                UserName = Value("ActiveDirectory/@UserName"),
                Password = Value("ActiveDirectory/@Password"),
                PasswordWarnExpireDays = Number("ActiveDirectory/@PasswordWarnExpireDays"),
                AdvancePasswordWarnExpireDays = Number("ActiveDirectory/@AdvancePasswordWarnExpireDays")
            };
        }

        /// <summary>
        /// 读取配置项的文本，路径相对于根节点 Settings（XPath），不存在时返回空字符串
        /// </summary>
        /// <param name="path">配置项路径，如 LocalModel/@Source</param>
        /// <returns></returns>
        public string Value(string path)
        {
            // Wrapping the path in string() makes XPath return the text of the first matching
            // node, or "" when nothing matches. The path is inserted as it stands and must form
            // valid XPath.
            return (string)_document.XPathEvaluate("string(/Settings/" + path + ")");
        }

        /// <summary>
        /// 读取整数配置项，不存在时返回0
        /// </summary>
        private int Number(string path)
        {
            string value = Value(path);
            // A missing item gives 0. Text that is not an integer throws FormatException from
            // Convert.ToInt32 and fails the whole load.
            return value == "" ? 0 : Convert.ToInt32(value);
        }

        /// <summary>
        /// These properties read the loaded document on each access instead of caching a value.
        /// </summary>
        public string Key2 { get { return Value("Key2"); } }
        public string SystemCode { get { return Value("SystemCode"); } }
        public string UserSource { get { return Value("UserSource"); } }
        public string LdapPath { get { return Value("LdapPath"); } }
        public string LocalModelSource { get { return Value("LocalModel/@Source"); } }
        public string DefaultPageLocalModel { get { return Value("LocalModel/@DefaultPage"); } }
        public string CookieDomainP3P { get { return Value("CookieDomains/@P3P"); } }
        public string CookieDomainCrossDomainRegex { get { return Value("CookieDomains/@CrossDomainRegex"); } }
        public string AuthorizationIncludeFileExtension { get { return Value("Authorization/@IncludeFileExtension"); } }
        public string AuthorizationIncludePaths { get { return Value("Authorization/@IncludePaths"); } }
        public string AuthorizationExcludeFiles { get { return Value("ExcludeFilePath/Files"); } }
        public string AuthorizationExcludePaths { get { return Value("ExcludeFilePath/Paths"); } }

        /// <summary>
        /// 系统是否被禁用
        /// </summary>
        public bool IsForbidden { get; set; }

        /// <summary>
        /// 信任的Cookie域，以名称为键
        /// </summary>
        public Dictionary<string, CookieDomain> CookieDomains { get; private set; }

        /// <summary>
        /// 活动目录配置
        /// </summary>
        public ActiveDirectoryConfiguration ActiveDirectorySettings { get; private set; }

        /// <summary>
        /// 把禁用状态写入 Setting.xml
        /// </summary>
        /// <param name="isForbidden">true 或 false</param>
        public void UpdateIsForbidden(string isForbidden)
        {
            lock (lockobj)
            {
                XDocument document = XDocument.Load(FilePath);
                // Replaces the root's IsForbidden child, creating it when absent. The IsForbidden
                // property of this instance keeps its old value until Instance reloads the saved
                // file.
                document.Root.SetElementValue("IsForbidden", isForbidden);
                document.Save(FilePath);
            }
        }

        /// <summary>
        /// 创建配置项中指定类型的实例
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="name">配置项名称，值为类型的程序集限定名</param>
        /// <returns></returns>
        public T CreatInstance<T>(string name)
        {
            // The item's text must be an assembly-qualified type name. Type.GetType throws when it
            // cannot resolve the name, and Activator needs a public parameterless constructor.
            return (T)Activator.CreateInstance(Type.GetType(Value(name), true));
        }

        /// <summary>
        /// 创建本地模式配置项（LocalModel 节点下）中指定类型的实例
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="name">配置项名称</param>
        /// <returns></returns>
        public T CreatLocalModelInstance<T>(string name)
        {
            // A name X reads the type name from LocalModel/X.
            return CreatInstance<T>("LocalModel/" + name);
        }
    }

    /// <summary>
    /// Cookie域
    /// </summary>
    public class CookieDomain
    {
        public string Name { get; set; }
        public string Regex { get; set; }
        public string LoginUrl { get; set; }
        public string CrossdomainUrl { get; set; }
    }

    /// <summary>
    /// 活动目录配置
    /// </summary>
    public class ActiveDirectoryConfiguration
    {
        public string Server { get; set; }
        public string Domain { get; set; }
        public string DirectoryPath { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int PasswordWarnExpireDays { get; set; }
        public int AdvancePasswordWarnExpireDays { get; set; }
    }
}
