// Stand-in for DotNetKit.AppConfigHelpers, which no package registry serves: the two members that
// TepFile calls. It makes sure an application's config names the runtime it starts on.
using System.IO;
using System.Xml.Linq;

namespace DotNetKit
{
    public static class AppConfigHelpers
    {
        private const string DefaultRuntimeVersion = "v4.0";
        private const string DefaultRuntimeSku = ".NETFramework,Version=v4.8";

        /// <summary>
        /// Normalises "&lt;exe path&gt;.config", creating it first when it is missing. Keeps no
        /// shared state, so several exe files may be handled at once.
        /// </summary>
        public static void NormalizeAppConfigForApplicationExe(string exePath, string runtimeVersion, string runtimeSku)
        {
            var configPath = exePath + ".config";
            if (!File.Exists(configPath))
            {
                new XDocument(new XElement("configuration")).Save(configPath);
            }

            NormalizeAppConfig(configPath, runtimeVersion, runtimeSku);
        }

        /// <summary>
        /// Makes sure the config's root holds startup/supportedRuntime with the given version and
        /// sku (null gives v4.0 and .NET Framework 4.8). A config that is not XML throws.
        /// </summary>
        public static void NormalizeAppConfig(string configPath, string runtimeVersion, string runtimeSku)
        {
            var document = XDocument.Load(configPath);
            var startup = document.Root.Element("startup");
            if (startup == null)
            {
                startup = new XElement("startup");
                document.Root.Add(startup);
            }

            var supportedRuntime = startup.Element("supportedRuntime");
            if (supportedRuntime == null)
            {
                supportedRuntime = new XElement("supportedRuntime");
                startup.Add(supportedRuntime);
            }

            supportedRuntime.SetAttributeValue("version", runtimeVersion ?? DefaultRuntimeVersion);
            supportedRuntime.SetAttributeValue("sku", runtimeSku ?? DefaultRuntimeSku);
            document.Save(configPath);
        }
    }
}
