using System;
using System.IO;
using System.Web;
using System.Xml.Linq;
using Xunit;
using ZALNERA.SSO.Utility;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALNERA.SSO.Tests
{
    /// <summary>
    /// Builds the HttpContext of one request, as the ASP.NET host would, and edits Setting.xml for a test.
    /// </summary>
    internal static class Web
    {
        static Web()
        {
            // what the ASP.NET host sets for its application: MachineKey reads the application's config through it
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
        }

        public static HttpContext Request(string url, string query = "", params HttpCookie[] cookies)
        {
            var context = new HttpContext(new HttpRequest("", url, query), new HttpResponse(new StringWriter()));
            foreach (HttpCookie cookie in cookies)
            {
                context.Request.Cookies.Add(cookie);
            }
            HttpContext.Current = context;
            return context;
        }

        public static void WithSetting(string name, string value, Action action)
        {
            string original = File.ReadAllText(SSOSettings.FilePath);
            XDocument changed = XDocument.Parse(original);
            changed.Root.SetElementValue(name, value);
            changed.Save(SSOSettings.FilePath);
            try
            {
                action();
            }
            finally
            {
                File.WriteAllText(SSOSettings.FilePath, original);
            }
        }
    }
}
