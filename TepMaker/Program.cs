using Tekla.Structures.ObreZa.CommonUtilities;
using Tekla.Structures.ObreZa.Objects;

namespace TepMaker
{
    /// <summary>
    /// The command-line package maker: builds a .tsep package from a definition, and signs and
    /// verifies it when asked.
    /// </summary>
    internal static class Program
    {
        internal static int Main(string[] args)
        {
            // This runs outside Tekla Structures, where the translator's culture and dictionaries
            // are not there.
            StandaloneTranslator.IsolateTranslator();
            var console = new ConsoleWrapper();
            ITepOptionParser parser = new TepOptionParser();
            if (!parser.Parse(args))
            {
                console.WriteLine(StandaloneTranslator.Translate("InvalidOrNoCommandLineArguments"));
                return 1;
            }

            var options = parser.BuildOptions;
            options.WritePathsToConsole(console);
            if (!options.IsValid())
            {
                return 1;
            }

            Logger.Instance.SetLogFileFolder(options.LogFolderPath);
            var packager = new TepPackager();
            string packagePath = null;
            var success = packager.ReadDefinitionFromXmlFile(options.InputFilePath) &&
                packager.TryGetPackageFromCurrentDefinition(options.OutputFilePath, options.PackageVersion, options.AppendVersion, options.WarnOnlyOnNoType, new FileStatusWrapper(), out packagePath);

            if (success && !string.IsNullOrEmpty(options.SignatureFilePath))
            {
                success = TepPackageSignatureHandler.SignPackage(packagePath, options.SignatureFilePath, options.SignaturePassword);
            }

            if (success && options.TestSignatureVerifyModeEnabled)
            {
                var record = TepPackageSignatureHandler.ValidateSignatures(packagePath);
                success = record != null;
                console.WriteLine(record?.Message ?? "Unable to verify the package's signatures.");
            }

            console.WriteLine(packagePath);
            Logger.Instance.FlushLog();
            return success ? 0 : 1;
        }
    }
}
