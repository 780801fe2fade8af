// Stand-in for the start-up of the host program, Tekla Structures (a CAD system that is not
// rebuilt here): at start-up the host processes the extensions of the version it runs.
using System;
using System.IO;
using Tekla.Structures.ObreZa;
using Tekla.Structures.ObreZa.CommonUtilities;
using Tekla.Structures.ObreZa.Objects;

namespace HostStartup
{
    internal static class Program
    {
        /// <summary>
        /// Takes the version, the version's data folder and the bin folder; returns non-zero when a
        /// step failed.
        /// </summary>
        internal static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: HostStartup.exe <version> <data folder> <bin folder>");
                return 2;
            }

            var version = new TeklaVersion(args[0]);
            string dataDir = args[1], binDir = args[2];
            StandaloneTranslator.IsolateTranslator();
            Logger.Instance.SetLogFileFolder(TepObjectUtilities.GetLogFolderPathForVersion(dataDir));

            var success = RemoveFlaggedPackages(dataDir);
            success &= InstallQueuedPackages(version, dataDir, binDir);
            var exeConfigPath = Path.Combine(binDir, "teklastructures.exe.config");
            if (File.Exists(exeConfigPath))
            {
                success &= new ExeConfigEditor(new LoggerListener()).Edit(exeConfigPath);
            }

            foreach (var message in new TepStoredMessageHandler(dataDir).GetAllMessages() ?? new string[0])
            {
                Console.WriteLine(message);
            }

            Logger.Instance.FlushLog();
            return success ? 0 : 1;
        }

        private static bool RemoveFlaggedPackages(string dataDir)
        {
            var success = true;
            foreach (var record in new TepInstalledPackagesTracker(dataDir, true).PackageRecords)
            {
                success &= new TepUninstaller().UninstallProduct(record);
            }

            return success;
        }

        private static bool InstallQueuedPackages(TeklaVersion version, string dataDir, string binDir)
        {
            var success = true;
            var environmentsTracker = new EnvironmentsTracker(dataDir);
            foreach (var record in new TepPackagesToInstallTracker(version, dataDir).PackageRecords)
            {
                var installer = new TepInstaller(version, dataDir, binDir, environmentsTracker);
                success &= installer.PackageFileExists(record.PackageFilePath) && installer.OpenPackageAndInstallFiles(true);
            }

            return success;
        }
    }
}
