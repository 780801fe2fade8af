/*
 * Installs a package file (an Open Packaging Conventions archive) into a Tekla Structures data
 * directory, and keeps what is needed to uninstall it or roll it back. PackageFileExists must run
 * first, because it sets the package path. OpenPackageAndInstallFiles then reads the manifest into
 * an installation definition, checks the target version, extracts every part to a temp folder,
 * checks the listed files, and calls Install on each feature with this instance. Features can
 * reach shared state through that instance: the trackers, SharedFiles and TempFolder. On success,
 * uninstall resources are saved and shared file counters are incremented. On failure the trackers
 * roll back, and every run ends by cleaning the temp folder and the queue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Threading;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
    /// <summary>
    /// One instance works on one package at a time, because the package path, the trackers and the
    /// uninstall folder are kept in fields between calls.
    /// </summary>
    public class TepInstaller
    {
        #region Fields

        private readonly TeklaVersion targetTeklaVersion;
        private readonly string targetTeklaVersionDataDir;
        /// <summary>
        /// Set by SetupUninstallFolder, so every step that copies into the uninstall folder must
        /// run after it.
        /// </summary>
        private string uninstallFolder;
        /// <summary>
        /// Set only by PackageFileExists, and read by extraction, archiving and the queue check.
        /// </summary>
        private string packageFilePath;
        /// <summary>
        /// Null until UpdateSharedFilesInfo runs, and then holds only the files whose counter
        /// increment returned true, so RollBackSharedFilesInfo decrements just those.
        /// </summary>
        private List<string> registryEdits;

        #endregion

        #region Constructors

        public TepInstaller(TeklaVersion targetVersion, string dataDir, string teklaBinDir, IEnvironmentsTracker tracker, string tempFolder = null)
        {
            targetTeklaVersion = targetVersion;
            targetTeklaVersionDataDir = dataDir;
            this.TargetTeklaVersionBinDir = teklaBinDir;
            this.SharedFiles = new List<string>();
            EnvironmentsTracker = tracker;

            // A temp folder given by the caller is used as it is, without being created or emptied
            // here.
            if (!string.IsNullOrWhiteSpace(tempFolder))
            {
                TempFolder = tempFolder;
                return;
            }

            // Otherwise TempFolder becomes a fixed subfolder of the user temp path; a failure to
            // prepare it is only logged, and TempFolder keeps that path anyway.
            if (string.IsNullOrWhiteSpace(tempFolder) && !this.SetupUserTempFolder())
            {
                Logger.Instance.WriteErrorMessageToLog("Trying to install on a system where unable to find or set user's temp folder path.");
            }
        }

        #endregion

        #region Properties

        public TepRollBackFileTracker BackupFileTracker { get; private set; }

        public TepInstalledFileTracker InstalledFileTracker { get; private set; }

        public string TempFolder { get; private set; }

        public TepInstallationDefinition InstallationDefinition { get; private set; }

        public string TargetTeklaVersionBinDir { get; private set; }

        public IList<string> SharedFiles { get; }

        public IEnvironmentsTracker EnvironmentsTracker { get; private set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns true on success, including an install that placed no files or folders; in that
        /// case no uninstall resources are saved and no shared counters change.
        /// </summary>
        public bool OpenPackageAndInstallFiles(bool deletePackageFile)
        {
            try
            {
                // A fresh tracker on each call, so a rollback covers only what this run recorded.
                this.BackupFileTracker = new TepRollBackFileTracker();
                Logger.Instance.WriteMessageToLog("Package file found.");
                // The package is closed when this block ends, before
                // SavePackageFileInUninstallFolder moves or copies the file.
                using (var package = Package.Open(packageFilePath, FileMode.Open, FileAccess.Read))
                {
                    GuidTracker.ReInitialize();
                    // The checks short-circuit in order, since the version check needs the
                    // definition read from the manifest and the file check needs the extracted
                    // files; returning here skips rollback, because nothing is installed yet.
                    if (!ReadAndValidatePackageManifest(package) ||
                        !PackageIsInstallableToSelectedVersion() ||
                        string.IsNullOrWhiteSpace(TempFolder) || !ExtractFilesToTempFolder(package) ||
                        !CompareSourceFilesInTempFolderToManifest())
                    {
                        return false;
                    }
                }

                if (ProcessInstallation())
                {
                    if (InstalledFileTracker.FileList.Count <= 0 && InstalledFileTracker.FolderList.Count <= 0)
                    {
                        Logger.Instance.WriteMessageToLog(
                            "The installation was processed without error, but no files or folders were installed.");
                        return true;
                    }

                    // A failure while saving uninstall resources falls through to the rollback
                    // below, just as a failed feature does.
                    if (SaveUninstallResources(deletePackageFile))
                    {
                        // Counters are only incremented once everything else has succeeded.
                        this.UpdateSharedFilesInfo();
                        return true;
                    }
                }

                Logger.Instance.WriteErrorMessageToLog("Error encountered - Rolling back installation.");
                if (!this.RollBackInstallation())
                {
                    Logger.Instance.WriteErrorMessageToLog("Encountered errors rolling back installation.");
                }
                else
                {
                    Logger.Instance.WriteMessageToLog("Installation rolled back successfully.");
                }

                return false;
            }
            catch (Exception ex)
            {
                // Any exception thrown in the try block lands here, whatever its cause, and the
                // method returns false.
                Logger.Instance.WriteErrorMessageToLog("Package file may be open or locked - please check and retry.");
                Logger.Instance.WriteExceptionToLog(ex);
                return false;
            }
            finally
            {
                // This removes the fixed folder under the user temp path, which is TempFolder only
                // when the constructor got no temp folder.
                DeleteTepTempFolders();
                // Runs on every path, so a package that failed validation or installation does not
                // stay in the to-be-installed queue.
                RemovePackageIfStillQueued();
            }
        }

        /// <summary>
        /// The path is stored even when the file is missing; any status other than the two exists
        /// values counts as not found, while a read-only file passes.
        /// </summary>
        public bool PackageFileExists(string packageFile)
        {
            packageFilePath = packageFile;
            var fileStatus = new FileStatusWrapper().GetFileStatus(packageFilePath);
            Logger.Instance.WriteMessageToLog("Looking for package file:", packageFilePath);
            if (fileStatus != FileStatus.ExistsWriteable && fileStatus != FileStatus.ExistsNotWritable)
            {
                Logger.Instance.WriteMessageToLog("Error - Package file not found.");
                return false;
            }

            return true;
        }

        private static void DeleteTepTempFolders()
        {
            var tepTempFolder = Path.Combine(Path.GetTempPath(), TepObjectConstants.TepTempFolderName);
            if (!FileUtilities.DeleteFilesAndFoldersRecursively(tepTempFolder))
            {
                Logger.Instance.WriteErrorMessageToLog("Error - unable to clean up the temporary folder: " + tepTempFolder);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The uninstall folder is set up first, because every later step combines paths with it;
        /// the first step that returns false stops the rest.
        /// </summary>
        private bool SaveUninstallResources(bool deletePackageFile = true)
        {
            return
                SetupUninstallFolder() &&
                SavePackageFileInUninstallFolder(deletePackageFile) &&
                CopyManifestToUninstallFolder() &&
                CopyIconToUninstallFolder() &&
                WriteInstalledFileRecord();
        }

        private bool ReadAndValidatePackageManifest(Package package)
        {
            this.InstallationDefinition = TepInstallationDefinition.CreateDefinitionFromPackageManifest(package, targetTeklaVersion, targetTeklaVersionDataDir, this.EnvironmentsTracker);
            // A null definition is the only failure signal taken from the manifest reader.
            return this.InstallationDefinition != null;
        }

        private bool SetupUserTempFolder()
        {
            // TempFolder is assigned before the folder is prepared, so it holds this path even
            // when preparation fails.
            var newTempFolder = Path.Combine(Path.GetTempPath(), TepObjectConstants.TepTempFolderName);
            this.TempFolder = newTempFolder;
            Logger.Instance.WriteMessageToLog("Setting temporary folder to:", newTempFolder);
            return FileUtilities.CreateCleanFolder(newTempFolder);
        }

        private bool ExtractFilesToTempFolder(Package package)
        {
            foreach (var packagePart in package.GetParts())
            {
                // Dropping the leading slash makes Path.Combine treat the part name as relative,
                // and percent escapes are decoded; for example the string "/data/a%20b.txt"
                // becomes "data/a b.txt".
                var pathString = Uri.UnescapeDataString(packagePart.Uri.ToString().TrimStart('/'));
                // GetFullPath resolves ".." segments, so the check below sees where the file would
                // really be written.
                var outputPath = Path.GetFullPath(Path.Combine(this.TempFolder, pathString));
                // A single part that resolves outside the temp folder fails the whole extraction;
                // the parts already written are left for the temp folder cleanup.
                if (!IsPathInsideFolder(outputPath, this.TempFolder))
                {
                    Logger.Instance.WriteErrorMessageToLog("Error - Package part resolves outside the temporary folder:", pathString);
                    return false;
                }

                var outputPathDir = Path.GetDirectoryName(outputPath);
                // GetDirectoryName returns null only for a root path, which cannot hold a file.
                if (outputPathDir == null || (!Directory.Exists(outputPathDir) && !FileUtilities.CreateDirectory(outputPathDir)))
                {
                    // if the directory doesn't exist, and we cannot create it, we've failed.
                    return false;
                }

                using (var packageStream = packagePart.GetStream(FileMode.Open, FileAccess.Read))
                {
                    // Create truncates, so a file left in a reused temp folder is replaced whole.
                    using (var destinationStream = File.Create(outputPath))
                    {
                        packageStream.CopyTo(destinationStream);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Case-insensitive prefix test on full paths; the folder itself, with no trailing
        /// separator, does not count as inside.
        /// </summary>
        private static bool IsPathInsideFolder(string fullPath, string folder)
        {
            var baseFolder = Path.GetFullPath(folder);
            // A trailing separator is appended so that "C:\Temp\Tep" does not match
            // "C:\Temp\TepOther\x".
            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) &&
                !baseFolder.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                baseFolder += Path.DirectorySeparatorChar;
            }

            return fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase);
        }

        private bool CompareSourceFilesInTempFolderToManifest()
        {
            Logger.Instance.WriteMessageToLog("Checking extracted files against package manifest.");
            var result = true;
            var fileList = this.InstallationDefinition.GetListOfFilesToPackage();
            // An empty file list leaves the result true.
            if (fileList.Count > 0)
            {
                foreach (var tepFile in fileList)
                {
                    // Manifest locations use '/', so they are converted to Windows separators
                    // before being combined with the temp folder.
                    var sourceFileLocation = tepFile.SourcePath.GetLocationUriString().Replace('/', '\\');
                    var fileToLookFor = Path.Combine(this.TempFolder, sourceFileLocation);
                    Logger.Instance.WriteMessageToLog("Looking for:", fileToLookFor);
                    // Wildcard entries are skipped and never make the result false.
                    if (TepObjectUtilities.PathEndsWithWildcards(fileToLookFor))
                    {
                        Logger.Instance.WriteMessageToLog("Warning - unable to verify the existence of files when using wildcards in definition");
                        continue;
                    }

                    var tryCount = 0;
                    // Up to 10 retries with a 1 ms sleep; the post-increment means the logged
                    // counts run from 1 to 10 before giving up.
                    while (!File.Exists(fileToLookFor) && tryCount++ < 10)
                    {
                        Thread.Sleep(1);
                        Logger.Instance.WriteMessageToLog("Retrying, count =", tryCount.ToString(CultureInfo.CurrentCulture));
                    }

                    if (!File.Exists(fileToLookFor))
                    {
                        // The loop keeps going after a miss, so every missing file is logged
                        // before false is returned.
                        result = false;
                        Logger.Instance.WriteMessageToLog("File missing from unpacked files:", fileToLookFor);
                    }
                    else
                    {
                        Logger.Instance.WriteMessageToLog("Found:", fileToLookFor);
                    }
                }
            }

            Logger.Instance.WriteMessageToLog(
                result ? "All expected files present." : "Some expected files missing or inaccessible.");
            Logger.Instance.WriteBlankLine();
            return result;
        }

        private bool ProcessInstallation()
        {
            // Created before the temp folder check, so it replaces any tracker from an earlier
            // call even when this returns false.
            this.InstalledFileTracker = new TepInstalledFileTracker(InstallationDefinition.Product);

            if (!Directory.Exists(TempFolder))
            {
                return false;
            }

            var installationResult = true;
            
            // Features install in the dictionary's enumeration order, and each one gets this
            // instance so it can use the trackers, TempFolder and SharedFiles.
            foreach (var keyValuePair in InstallationDefinition.FeatureDictionary)
            {
                var tepFeature = keyValuePair.Value;
                // &= installs every feature even after one fails, and the result is true only if
                // all succeed.
                installationResult &= tepFeature.Install(this);
            }

            return installationResult;
        }

        private bool RollBackInstallation()
        {
            // A single & makes the shared counter rollback run even when the file rollback fails;
            // the result is true only if both succeed.
            return BackupFileTracker.RollBackFiles()
                   & this.RollBackSharedFilesInfo();
        }

        private bool SetupUninstallFolder()
        {
            Logger.Instance.WriteMessageToLog("Setting up the uninstall folder.");
            // The name wraps the product name, version and upgrade code in braces, e.g.
            // "{Name}{1.0}{Code}", so the same three values always map to the same folder.
            var uninstallFolderName = "{" + InstallationDefinition.Product.ProductName + "}" + "{" + InstallationDefinition.Product.ProductVersion + "}" + "{" + InstallationDefinition.Product.UpgradeCode + "}";
            var fullUninstallFolder = Path.Combine(TepObjectUtilities.GetInstalledExtensionsFolderPathForVersion(targetTeklaVersionDataDir), uninstallFolderName);

            Logger.Instance.WriteMessageToLog("Setting uninstall folder to:", fullUninstallFolder);
            uninstallFolder = fullUninstallFolder;
            return FileUtilities.CreateCleanFolder(fullUninstallFolder);
        }

        private bool CopyManifestToUninstallFolder()
        {
            Logger.Instance.WriteMessageToLog("Copying manifest from temporary folder to uninstall folder.");
            var manifestFile = Path.Combine(this.TempFolder, TepObjectConstants.ManifestFileName);
            // The manifest is required, so a missing copy fails the save and leads to rollback.
            if (!File.Exists(manifestFile))
            {
                Logger.Instance.WriteErrorMessageToLog("Error - Unable to find manifest file in temporary folder.", manifestFile);
                return false;
            }

            var manifestDestination = Path.Combine(this.uninstallFolder, TepObjectConstants.ManifestFileName);

            try
            {
                File.Copy(manifestFile, manifestDestination, true);
                Logger.Instance.WriteMessageToLog("Manifest copied successfully.");
                Logger.Instance.WriteBlankLine();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteExceptionToLog(ex);
                return false;
            }
        }

        private bool CopyIconToUninstallFolder()
        {
            Logger.Instance.WriteMessageToLog("Copying icon from temporary folder to uninstall folder.");
            var iconFile = Path.Combine(this.TempFolder, TepObjectConstants.IconFileName);
            // Unlike the manifest, a missing icon returns true; only a failed copy returns false.
            if (!File.Exists(iconFile))
            {
                Logger.Instance.WriteErrorMessageToLog("Unable to find icon file in temporary folder:", iconFile);
                return true; // a missing package icon isn't an issue.
            }

            var iconDestination = Path.Combine(this.uninstallFolder, TepObjectConstants.IconFileName);
            try
            {
                File.Copy(iconFile, iconDestination, true);
                Logger.Instance.WriteMessageToLog("Icon copied.");
                Logger.Instance.WriteBlankLine();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteExceptionToLog(ex);
                return false;
            }
        }

        private bool SavePackageFileInUninstallFolder(bool deletePackageFile = true)
        {
            Logger.Instance.WriteMessageToLog("Moving package file to uninstall folder.");
            if (!File.Exists(packageFilePath))
            {
                Logger.Instance.WriteErrorMessageToLog("Unable to find package file to archive:", packageFilePath);
                return false;
            }

            var packageFileName = Path.GetFileName(packageFilePath);
            if (string.IsNullOrEmpty(packageFileName))
            {
                Logger.Instance.WriteErrorMessageToLog("Unable to get file name from ", packageFilePath);
                return false;
            }

            var packageDestinationFile = Path.Combine(this.uninstallFolder, packageFileName);
            try
            {
                // The existing copy is deleted first, because File.Move and the two-argument
                // File.Copy throw when the destination exists.
                if (File.Exists(packageDestinationFile))
                {
                    File.Delete(packageDestinationFile);
                }

                var packageDestinationDirectory = new FileInfo(packageDestinationFile).DirectoryName;
                // true moves the package out of its source location, and false copies it so the
                // original stays.
                if (deletePackageFile)
                {
                    File.Move(packageFilePath, packageDestinationFile);
                    Logger.Instance.WriteMessageToLog("Package file moved to: " + packageDestinationDirectory);
                }
                else
                {
                    File.Copy(packageFilePath, packageDestinationFile);
                    Logger.Instance.WriteMessageToLog("Package file moved.");
                }

                // Called with the original package path and the queue folder path once the package
                // is archived.
                FileUtilities.DeletePackageFolderTreeIfEmptyChildOfToBeInstalledFolder(packageFilePath, TepObjectUtilities.GetPackagesToInstallFolderPathForVersion(targetTeklaVersionDataDir));
                Logger.Instance.WriteBlankLine();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteExceptionToLog(ex);
                return false;
            }
        }

        private bool WriteInstalledFileRecord()
        {
            Logger.Instance.WriteMessageToLog("Writing installed file record to uninstall folder.");
            // The record goes in a subfolder of the uninstall folder; that subfolder is created if
            // it is missing.
            var uninstallRecordPath = Path.Combine(this.uninstallFolder, TepObjectConstants.UninstallRecordFolderName, TepObjectConstants.UninstallRecordFileName);
            var dir = Path.GetDirectoryName(uninstallRecordPath);
            if (dir != null && !Directory.Exists(dir))
            {
                try
                {
                    FileUtilities.CreateDirectory(dir);
                }
                catch (Exception ex)
                {
                    Logger.Instance.WriteExceptionToLog(ex);
                    return false;
                }
            }

            return this.InstalledFileTracker.WriteUninstallRecordToXmlFile(uninstallRecordPath);
        }

        private bool PackageIsInstallableToSelectedVersion()
        {
            if (this.InstallationDefinition.Product.CanInstallToVersion(targetTeklaVersion))
            {
                return true;
            }

            Logger.Instance.WriteErrorMessageToLog("Error - This package does not support Tekla Structures version:", targetTeklaVersion);
            // The package is still open here, so a copy would fail while the delete may not. The
            // finally block of OpenPackageAndInstallFiles moves a queued package out of the queue
            // once it is closed, so it is not retried against this version.
            return false;
        }

        /// <summary>
        /// Counter problems are only logged here, and installation still reports success.
        /// </summary>
        private void UpdateSharedFilesInfo()
        {
            var success = true;
            registryEdits = new List<string>();
            foreach (var sharedFile in this.SharedFiles)
            {
                // A true return means the counter was changed, so the file is recorded for
                // rollback; a false return both skips recording and marks the update as failed.
                var registryEditWasNeeded = TepObjectUtilities.IncrementSharedFileCounter(sharedFile);
                if (registryEditWasNeeded)
                {
                    registryEdits.Add(sharedFile);
                }

                success &= registryEditWasNeeded;
            }

            if (!success)
            {
                Logger.Instance.WriteErrorMessageToLog("Warning - encountered problems updating the shared files records but installation will continue.");
            }
        }

        private bool RollBackSharedFilesInfo()
        {
            // Null means no counter was incremented, so there is nothing to undo.
            if (registryEdits == null)
            {
                return true;
            }

            var success = true;
            foreach (var sharedFile in registryEdits)
            {
                 // Every recorded file is decremented, even after an earlier one fails.
                 success &= TepObjectUtilities.DecrementSharedFileCounter(sharedFile);
            }

            return success;
        }

        /// <summary>
        /// Acts only when the package file still exists, that is, when it was not moved to the
        /// uninstall folder, and its path contains the queue folder path, compared
        /// case-insensitively.
        /// </summary>
        private void RemovePackageIfStillQueued() 
        {
            if(!File.Exists(packageFilePath))
            {
                return;
            }

            var toBeInstalledFolder = TepObjectUtilities.GetPackagesToInstallFolderPathForVersion(targetTeklaVersionDataDir);
            if (packageFilePath.IndexOf(toBeInstalledFolder, StringComparison.InvariantCultureIgnoreCase) < 0)
            {
                return;
            }

            Logger.Instance.WriteMessageToLog("The package file remains in the queue, attempting to move it to the cancelled installations folder.");
            TepObjectUtilities.MovePackageToCancelledInstallationsFolder(targetTeklaVersionDataDir, packageFilePath);
            FileUtilities.DeletePackageFolderTreeIfEmptyChildOfToBeInstalledFolder(packageFilePath, TepObjectUtilities.GetPackagesToInstallFolderPathForVersion(targetTeklaVersionDataDir));
        }

        #endregion
    }
}
