using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
    /// <summary>
    /// Utility for querying the installed extensions that are meant for the same Tekla Structures version as the
    /// extension using this utility.
    /// </summary>
    public class TepInstalledPackagesTracker
    {
        #region Constructors and destructors

        /// <summary>
        /// Constructor that uses the specified dataDir for checking installed extensions.
        /// </summary>
        /// <param name="dataDir">The specified dataDir.</param>
        public TepInstalledPackagesTracker(string dataDir)
        {
            // A call with only a data directory binds to this constructor rather than the one with
            // optional parameters, so onlyShowPackagesToRemove stays false and the full product
            // data is read.
            activeTeklaVersionDataDir = dataDir;
            PackageRecords = new List<TepInstalledPackageRecord>();
            UpdatePackageRecordsForActiveTeklaVersion(false);
        }
        /// <summary>
        /// Constructor that uses the specified dataDir for checking installed extensions.
        /// </summary>
        /// <param name="dataDir">The specified dataDir.</param>
        public TepInstalledPackagesTracker(string dataDir, bool onlyShowPackagesToRemove = false, bool getMinimumProductData = false)
        {
            activeTeklaVersionDataDir = dataDir;
            PackageRecords = new List<TepInstalledPackageRecord>();
            // When this is true, the scan keeps only folders that hold the removal flag file.
            this.onlyShowPackagesToRemove = onlyShowPackagesToRemove;
            UpdatePackageRecordsForActiveTeklaVersion(getMinimumProductData);
        }

        /// <summary>
        /// Constructor that will check installed extensions for all Tekla Structures versions.
        /// Assumes that executing assembly is a ObreZa.
        /// </summary>
        public TepInstalledPackagesTracker()
        {
            // With no data directory set, UpdatePackageRecordsForActiveTeklaVersion has no folder
            // to scan; this instance is meant to be filled through the all-versions scan.
            activeTeklaVersionDataDir = null;
            PackageRecords = new List<TepInstalledPackageRecord>();
            UpdatePackageRecordsForAllTeklaVersions();
        }

        #endregion Constructors and destructors

        #region Fields

        private const string Class = "TepInstalledPackagesTracker";

        private readonly bool onlyShowPackagesToRemove;

        private readonly string activeTeklaVersionDataDir;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Gets the collection of TepInstalledExtensionRecordsForProductVersion
        /// </summary>
        public IList<TepInstalledPackageRecord> PackageRecords { get; private set; }

        public IList<string> PackagesDescriptiveNamesList
        {
            get
            {
                return PackageRecords.Select(extensionRecord => extensionRecord.DescriptiveName).ToList();
            }
        }

        /// <summary>
        /// Returns if the tracker contains any records.
        /// </summary>
        public bool AnyRecords
        {
            get
            {
                return PackageRecords.Any();
            }
        }

        /// <summary>
        /// Gets the number of records currently recorded.
        /// </summary>
        public int Count
        {
            get
            {
                return PackageRecords.Count;
            }
        }

        /// <summary>
        /// Gets the list of descriptive names of the extensions installed for the version of Tekla Structures that the extension using this TepInstalledExtensionsTracker
        /// belongs to.
        /// </summary>
        public IList<string> InstalledExtensionsDescriptiveNamesList
        {
            get
            {
                return this.PackageRecords.Select(extensionRecord => extensionRecord.DescriptiveName).ToList();
            }
        }

        #endregion Properties

        #region Public Methods and Operators

        /// <summary>
        /// Flags the listed packages for uninstalling by placing the RemoveExtensionOnStartup-file into the folders.
        /// </summary>
        /// <param name="installedVersionsOfPackage">The installed versions of the package.</param>
        /// <exception cref="ArgumentNullException"><paramref name="installedVersionsOfPackage"/> is <see langword="null" /></exception>
        public static void FlagPackagesForUninstall(IEnumerable<TepInstalledPackageRecord> installedVersionsOfPackage)
        {
            if (installedVersionsOfPackage == null)
            {
                const string Method = "FlagPackagesForUninstall";
                const string Parameter = "installedVersionsOfPackage";
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage(Class, Method, Parameter));
            }

            foreach (TepInstalledPackageRecord packageToFlag in installedVersionsOfPackage)
            {
                // This only writes the flag file into each uninstall folder; the removal itself
                // happens elsewhere. The scan detects the file by its name,
                // RemoveExtensionOnStartup.
                TepObjectUtilities.AddUninstallFlagFileToFolder(packageToFlag.UninstallFolder);
            }
        }

        /// <summary>
        /// Compares versions of packages with the same name and returns if the package is an upgrade, a downgrade or if it is the same version as already installed.
        /// </summary>
        /// <param name="newPackageRecord">The package to be installed</param>
        /// <param name="installedVersionsOfPackage">The installed versions of the package</param>
        /// <returns>Whether its an upgrade, a downgrade or has the same Product Version as the installed version.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="newPackageRecord"/> or <paramref name="installedVersionsOfPackage"/> is <see langword="null" /></exception>
        public static PackageUpgradeType IsUpgrade(TepPackageRecord newPackageRecord, IEnumerable<TepInstalledPackageRecord> installedVersionsOfPackage)
        {
            if (newPackageRecord == null || installedVersionsOfPackage == null)
            {
                const string Method = "IsUpgrade";
                string[] parameters = { "newPackageRecord", "installedVersionsOfPackage" };
                throw new ArgumentNullException(Logger.Instance.WriteNullParametersErrorMessage(Class, Method, parameters));
            }

            var highestInstalledVersion = new Version(0, 0);
            foreach (TepInstalledPackageRecord installedVersion in installedVersionsOfPackage)
            {
                Version otherVersion = installedVersion.ProductVersion;
                // Only Major and Minor are compared, so Build and Revision are ignored. For
                // example 2.1.5 and 2.1.9 count as the same version. With no installed records the
                // highest stays 0.0, so any new version above 0.0 is an Upgrade and 0.0 itself is
                // SameVersion.
                if (otherVersion.Major > highestInstalledVersion.Major || otherVersion.Major == highestInstalledVersion.Major && otherVersion.Minor > highestInstalledVersion.Minor)
                {
                    highestInstalledVersion = otherVersion;
                }
            }

            // The same Major/Minor rule is used as in the loop above, so a new package that
            // differs only in Build or Revision returns SameVersion.
            if (newPackageRecord.ProductVersion.Major > highestInstalledVersion.Major || newPackageRecord.ProductVersion.Major == highestInstalledVersion.Major && newPackageRecord.ProductVersion.Minor > highestInstalledVersion.Minor)
            {
                return PackageUpgradeType.Upgrade;
            }

            if (newPackageRecord.ProductVersion.Major < highestInstalledVersion.Major || newPackageRecord.ProductVersion.Major == highestInstalledVersion.Major && newPackageRecord.ProductVersion.Minor < highestInstalledVersion.Minor)
            {
                return PackageUpgradeType.Downgrade;
            }

            return PackageUpgradeType.SameVersion;
        }

        /// <summary>
        /// Gets installed Product Version Records for the specified tsep package if there is any.
        /// </summary>
        /// <param name="newPackageRecord">The tsep package to check.</param>
        /// <param name="installedVersionRecords">List of installed record that matches.</param>
        /// <returns>True if there is any matching record.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="newPackageRecord"/> is <see langword="null" /></exception>
        public bool TryGetInstalledProductVersionRecords(TepPackageToInstallRecord newPackageRecord, out IList<TepInstalledPackageRecord> installedVersionRecords)
        {
            if (newPackageRecord == null)
            {
                const string Method = "TryGetInstalledProductVersionRecords";
                const string Parameter = "newPackageRecord";
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage(Class, Method, Parameter));
            }

            installedVersionRecords = new List<TepInstalledPackageRecord>();
            string productNameToMatch = newPackageRecord.ProductName;
            Guid upgradeCode = newPackageRecord.UpgradeCode;
            bool foundMatch = false;

            foreach (TepInstalledPackageRecord record in PackageRecords)
            {
                // Both the product name and the upgrade code must match. The name comparison is
                // ordinal and case-sensitive, unlike the checks in ContainsNewerVersion.
                if (productNameToMatch == record.ProductName && upgradeCode == record.UpgradeCode)
                {
                    foundMatch = true;
                    installedVersionRecords.Add(record);
                }
            }
            return foundMatch;
        }

        /// <summary>
        /// Updates the PackageRecords property with the installed extensions records from all of the installed Tekla Structures versions.
        /// </summary>
        /// <returns>True if the scan was performed without any issues. False if something went wrong during scanning.</returns>
        public bool UpdatePackageRecordsForAllTeklaVersions()
        {
            // The list is replaced rather than cleared, so repeated updates never duplicate
            // records, and a list already handed out by the getter is left unchanged.
            PackageRecords = new List<TepInstalledPackageRecord>();
            bool noIssues = true;

            try
            {
                IEnumerable<InstalledTeklaVersionRecord> installedTeklaStructuresVersions = TepObjectUtilities.GetInstalledTeklaVersionsCompatibleWithTep();
                foreach (InstalledTeklaVersionRecord installedVersionRecord in installedTeklaStructuresVersions)
                {
                    string dataDir = installedVersionRecord.DataDirectory;
                    // The installation name plus " - " goes in front of each descriptive name, so
                    // the same package installed for several versions gets distinct names.
                    noIssues &= this.GetPackageRecordsInDataDirectory(dataDir, installedVersionRecord.Name + " - ", false);
                }
            }

            catch (Exception exception)
            {
                // An exception stops the scan of the remaining versions and fails it. Records
                // gathered before it stay in PackageRecords.
                Logger.Instance.WriteExceptionToLog(exception);
                Logger.Instance.WriteErrorMessageToLog("Error when trying to get installed file record.");
                noIssues = false;
            }

            return noIssues;
        }

        /// <summary>
        /// Updates the PackageRecords property with the installed extensions records from the specified target Tekla Structures version.
        /// </summary>
        /// <returns>True if the scan was performed without any issues. False if something went wrong during scanning.</returns>
        public bool UpdatePackageRecordsForActiveTeklaVersion(bool getMinimumProductData = false)
        {
            // The list is replaced for the same reason as in the all-versions update. On an
            // exception the method returns false and keeps the records read so far.
            PackageRecords = new List<TepInstalledPackageRecord>();

            try
            {
                return this.GetPackageRecordsInDataDirectory(this.activeTeklaVersionDataDir, string.Empty, getMinimumProductData);
            }
            catch (Exception exception)
            {
                Logger.Instance.WriteExceptionToLog(exception);
                Logger.Instance.WriteErrorMessageToLog("Error when trying to get installed file record.");
            }
            return false;
        }

        /// <summary>
        /// Checks if the PackageRecolds contains a record with the specified descriptive name.
        /// </summary>
        /// <param name="nameToFind">The descriptive name to look for.</param>
        /// <returns>True if a record isn found. False otherwise.</returns>
        public bool ContainsRecordWithDescriptiveName(string nameToFind)
        {
            foreach (TepInstalledPackageRecord record in PackageRecords)
                if (string.Equals(record.DescriptiveName, nameToFind, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            return false;
        }
        public Tuple<bool,string> ContainsNewerVersion(TepPackageToInstallRecord newRecord)
        {
            if (newRecord == null)
            {
                const string Method = "ContainsNewerVersion";
                const string Parameter = "newRecord";
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage(Class, Method, Parameter));
            }
            foreach (TepInstalledPackageRecord record in PackageRecords)
                if (string.Equals(record.ProductName, newRecord.ProductName, StringComparison.CurrentCultureIgnoreCase) && record.ProductVersion > newRecord.ProductVersion)
                {
                    return new Tuple<bool, string>(true, record.ProductVersion.ToString());
                }
            return new Tuple<bool, string>(false, String.Empty);
        }

        public Tuple<bool, string> PackageVersionMayBeQueued(TepPackageToInstallRecord newPackageRecord, string targetInstallationName, string confirmAlreadyInstalledMessage, string confirmNewerPackageAlreadyInstalledMessage)
        {
            if (newPackageRecord == null)
            {
                const string Method = "PackageVersionMayBeQueued";
                const string Parameter = "newPackageRecord";
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage(Class, Method, Parameter));
            }
            // An exact descriptive-name match is checked before any newer-version check, so
            // reinstalling the same name and version gives the already-installed message. In the
            // single-version scan there is no prefix, so the name is the first two folder-name
            // parts joined by a space.
            if (ContainsRecordWithDescriptiveName(newPackageRecord.DescriptiveName))
            {
                // The format placeholders are {0} for the product name, {1} for the new version
                // and {2} for the target installation name.
                string message = string.Format(confirmAlreadyInstalledMessage, newPackageRecord.ProductName, newPackageRecord.ProductVersion, targetInstallationName);
                return new Tuple<bool, string>(false, message);
            }
            else
            {
                Tuple<bool , string> answer = ContainsNewerVersion(newPackageRecord);
                if (!answer.Item1)
                {
                    return new Tuple<bool, string>(true, String.Empty);
                }
                // The newer-package message also fills {3} with the version string of the
                // installed newer record.
                return new Tuple<bool, string>(false, string.Format(confirmNewerPackageAlreadyInstalledMessage, newPackageRecord.ProductName, newPackageRecord.ProductVersion, targetInstallationName, answer.Item2));

            }
        }


        #endregion Public Methods and Operators

        #region Methods

        private static BitmapImage GetIconFromUninstallFolder(string subfolder)
        {
            string imageFilePath = Path.Combine(subfolder, TepObjectConstants.IconFileName);

            try
            {
                if (!File.Exists(imageFilePath))
                {
                    return null;
                }

                var icon = new BitmapImage();
                using (FileStream stream = new FileStream(imageFilePath, FileMode.Open, FileAccess.Read))
                {
                    icon.BeginInit();

                    // The image is decoded at 200 pixels wide to keep memory low. Height is not
                    // set, so the aspect ratio is kept.
                    icon.DecodePixelWidth = 200;
                    icon.StreamSource = stream;
                    // OnLoad makes the whole image decode during EndInit. Without it the bitmap
                    // would try to read from the stream after the using block has closed it.
                    icon.CacheOption = BitmapCacheOption.OnLoad;
                    icon.EndInit();
                }

                return icon;
            }
            catch (Exception e)
            {
                Logger.Instance.WriteErrorMessageToLog("Error getting Icon image:", imageFilePath);
                Logger.Instance.WriteExceptionToLog(e);
            }
            
            return null;
            
        }
        private static DateTime GetDateTimeFromUninstallerRecord(string subFolder)
        {
            // DateTime(0) equals DateTime.MinValue, the same value returned for
            // getMinimumProductData, so every "date unknown" case looks alike to callers.
            DateTime dt = new DateTime(0);
            string recordFilepath = Path.Combine(subFolder, TepObjectConstants.UninstallRecordFolderName, TepObjectConstants.UninstallRecordFileName);

            if (!File.Exists(recordFilepath))
            {
                return dt;
            }
            try
            {
                using (var file = File.Open(recordFilepath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var doc = new XmlDocument();
                    doc.Load(file);
                    var rootNode = (XmlElement)doc.SelectSingleNode("TEP_Installed_File_Record");
                    // A missing root element or attribute is only logged and does not throw; the
                    // method then returns the default date.
                    if (rootNode == null || !rootNode.HasAttribute("InstalledDate"))
                    {
                        Logger.Instance.WriteErrorMessageToLog("Non-critical error - unable to read the installed date/time from the install record.", recordFilepath);
                    }
                    else
                    {
                        string dateText = rootNode.GetAttribute(
                            "InstalledDate");
                        if (string.IsNullOrEmpty(dateText))
                        {
                            return dt;
                        }
                        try
                        {
                            // RoundtripKind keeps the Kind written in the text, so a trailing "Z"
                            // gives a Utc value. The null provider means the current culture is
                            // used.
                            return DateTime.Parse(dateText, null, System.Globalization.DateTimeStyles.RoundtripKind);
                        }
                        catch (FormatException formatException)
                        {
                            Logger.Instance.WriteErrorMessageToLog("Formatting error encountered when reading installed date from uninstall record.");
                            Logger.Instance.WriteExceptionToLog(formatException);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.WriteErrorMessageToLog("Unexpected error reading installed date from uninstall record.");
                Logger.Instance.WriteExceptionToLog(exception);
            }
            
            return dt;
        }

        private static bool IsUninstallerFolder(string subfolderName, out string descriptiveName, out string[] data)
        {
            descriptiveName = string.Empty;
            data = null;

            // DirectoryInfo.Name takes only the last path segment, so braces in parent folders do
            // not affect the split.
            string folderName = new DirectoryInfo(subfolderName).Name; // Solves cutting off the folderpath.
            if (string.IsNullOrEmpty(folderName))
            {
                return false;
            }

            // The folder name is split on curly braces with empty parts dropped, and it must give
            // exactly three parts. For a name like "A{B}{C}" the parts are "A", "B" and "C". Parts
            // 0 and 1, the product name and version, make the descriptive name, and part 2 is read
            // as the upgrade code Guid.
            data = folderName.Split(new[] { '{', '}' }, StringSplitOptions.RemoveEmptyEntries);
            if (data.Count() != 3)
            {
                return false;
            }

            descriptiveName = data[0] + " " + data[1];
            return true;
        }

        private bool GetPackageRecordsInDataDirectory(string dataDir, string versionPrefix, bool getMinimumProductData)
        {
            string installedExtensionsFolder = TepObjectUtilities.GetInstalledExtensionsFolderPathForVersion(dataDir);
            // A data directory with no installed-extensions folder adds no records and counts as a
            // scan without issues.
            if (!Directory.Exists(installedExtensionsFolder))
            {
                return true;
            }

            foreach (string subfolder in Directory.EnumerateDirectories(installedExtensionsFolder))
            {
                string descriptiveName;
                string[] data;
                if (!IsUninstallerFolder(subfolder, out descriptiveName, out data))
                {
                    continue;
                }

                descriptiveName = versionPrefix + descriptiveName;

                string manifestPath = Path.Combine(subfolder, TepObjectConstants.ManifestFileName);
                if (!File.Exists(manifestPath))
                {
                    continue;
                }

                // The folder must hold exactly one .tsep file. With none or several, the package
                // is skipped without a log entry.
                string[] tsepInFolder = Directory.GetFiles(subfolder, "*.tsep");

                // Silent ignore of the package.
                if (tsepInFolder.Count() != 1)
                {
                    continue;
                }

                string tsepPackagefilepath = tsepInFolder[0];


                // This is the same flag file that FlagPackagesForUninstall creates, so a flagged
                // package is listed with remove set until it is actually removed.
                bool remove = File.Exists(Path.Combine(subfolder, TepObjectConstants.UninstallFlagFileName));
                // Skip the folder if showing Uninstall folders and this folder is not flagged for removal.
                if (onlyShowPackagesToRemove && !remove) continue;


                // With minimum data the product is built from the folder-name parts instead of the
                // manifest, but Manifest.xml must still exist or the folder is skipped above. A
                // null product skips the folder.
                TepProduct product = getMinimumProductData
                    ? TepProduct.CreateProductFromUninstallFolderName(data)
                    : TepProduct.CreateProductFromXmlFile(manifestPath);
                if (product == null)
                {
                    continue;
                }

                DateTime installedDate = getMinimumProductData
                    ? new DateTime()
                    : GetDateTimeFromUninstallerRecord(subfolder);
                BitmapImage infoIcon = getMinimumProductData ? null : GetIconFromUninstallFolder(subfolder);
                // The Guid constructor throws FormatException if the third part is not a valid
                // Guid. That exception is not caught here, so it ends the whole folder scan and
                // the caller's catch handles it. Records added before it stay in PackageRecords.
                Guid upgradeCode = new Guid(data[2]);
                string productVersion = data[1];
                PackageRecords.Add(new TepInstalledPackageRecord(product, descriptiveName, subfolder,
                    upgradeCode, productVersion, remove, infoIcon, installedDate,
                    tsepPackagefilepath));
            }
            return true;
        }

        #endregion Methods

        #region Enumes

        public enum PackageUpgradeType
        {
            Upgrade,
            Downgrade,
            SameVersion
        }

        #endregion
    }
}
