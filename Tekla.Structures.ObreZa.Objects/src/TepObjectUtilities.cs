/*
 * Static helpers for installing extension packages into Tekla Structures. They build the record
 * folders under a version's data directory and find installed Tekla Structures versions from the
 * registry. They check package compatibility against those versions and keep shared-file reference
 * counts in the registry. They also create folder trees and record them with an installer, and
 * move rejected packages out of the install queue. Every folder getter derives from
 * GetExtensionsRecordsFolderPathForVersion, so changing that base path moves all the record
 * folders together. Most methods catch their own exceptions and log them, returning null or false
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Win32;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
    public static class TepObjectUtilities
    {
        /// <summary>
        /// Base of every per-version record folder: dataDir joined with the extensions folder name.
        /// Each getter below appends one more folder name to this result.
        /// </summary>
        public static string GetExtensionsRecordsFolderPathForVersion(string dataDir)
        {
            return Path.Combine(dataDir, FileUtilities.ExtensionsFolderName);
        }

        public static string GetInstalledExtensionsFolderPathForVersion(string dataDir)
        {
            return Path.Combine(GetExtensionsRecordsFolderPathForVersion(dataDir), FileUtilities.InstalledFolderName);
        }

        public static string GetPackagesToInstallFolderPathForVersion(string dataDir)
        {
            return Path.Combine(GetExtensionsRecordsFolderPathForVersion(dataDir), FileUtilities.ToBeInstalledFolderName);
        }

        public static string GetLogFolderPathForVersion(string dataDir)
        {
            return Path.Combine(GetExtensionsRecordsFolderPathForVersion(dataDir), TepObjectConstants.LogFolderName);
        }

        public static string GetSavedMessagesPathForVersion(string dataDir)
        {
            return Path.Combine(GetExtensionsRecordsFolderPathForVersion(dataDir), TepObjectConstants.SavedMessageFolderName);
        }

        public static string GetCancelledInstallationsFolderPathForVersion(string dataDir)
        {
            return Path.Combine(GetExtensionsRecordsFolderPathForVersion(dataDir), FileUtilities.CancelledInstallationsFolderName);
        }

        public static string GetInvalidTsepFileFolderPathForVersion(string dataDir)
        {
            return Path.Combine(GetExtensionsRecordsFolderPathForVersion(dataDir), FileUtilities.InvalidPackagesFolderName);
        }

        /// <summary>
        /// Reduces a version string to "major.minor", or returns null when it is empty or cannot be
        /// parsed. Traces: "99.1" or "work" become "2099.1"; "160.0" becomes "2016.0"; "2020" has
        /// only digits, so it gains ".0" and returns "2020.0"; "2021.1.2" returns "2021.1".
        /// </summary>
        public static string RationalizeVersionString(string stringToRationalize)
        {
            if (string.IsNullOrEmpty(stringToRationalize))
            {
                return null;
            }

            var rationalizedString = stringToRationalize;
            // The check runs on the original input, so only exact matches are remapped, with
            // "work" matched in any case.
            if (stringToRationalize == "99.1" || string.Equals(stringToRationalize, "work", StringComparison.CurrentCultureIgnoreCase))
            {
                rationalizedString = "2099.1";
            }

            if (stringToRationalize == "160.0")
            {
                rationalizedString = "2016.0";
            }

            // Version needs at least two components, so a bare major number is padded; without
            // this "2020" would throw and yield null.
            if (rationalizedString.All(char.IsDigit))
            {
                rationalizedString = $"{rationalizedString}.0";
            }

            Version version;
            try
            {
                version = new Version(rationalizedString);
            }
            catch (Exception)
            {
                return null;
            }

            return version.Major + "." + version.Minor;
        }

        /// <summary>
        /// Creates the flag file empty, truncating any existing file of that name, and closes it at
        /// once. The folder must already exist. Failures are logged and not rethrown, so callers
        /// get no signal of them.
        /// </summary>
        public static void AddUninstallFlagFileToFolder(string uninstallFolder)
        {
            try
            {
                File.Open(Path.Combine(uninstallFolder, TepObjectConstants.UninstallFlagFileName), FileMode.Create).Close();
            }
            catch (Exception e)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - failed to write uninstall flag file to folder:", uninstallFolder);
                Logger.Instance.WriteExceptionToLog(e);
            }
        }

        /// <summary>
        /// Walks upward from this assembly's location until a folder holding the Tekla Structures
        /// executable is found. Assembly.Location is a file path, so the first check tests a path
        /// under the DLL itself, and the walk then continues with its folder. GetParentPath returns
        /// null once the next parent would be the drive root, so the root itself is never searched
        /// and null is returned instead.
        /// </summary>
        public static string GetTeklaStructuresAssemblyLocation()
        {
            string currentFolderPath = typeof(TepObjectUtilities).Assembly.Location;
            while (!File.Exists(Path.Combine(currentFolderPath, TepObjectConstants.TeklaStructuresAppName)))
            {
                string parentPath = GetParentPath(currentFolderPath);
                if (string.IsNullOrEmpty(parentPath))
                {
                    return null;
                }

                currentFolderPath = parentPath;
            }

            return currentFolderPath;
        }

        public static IEnumerable<InstalledTeklaVersionRecord> GetInstalledTeklaVersionsCompatibleWithTep()
        {
            var versionList = new List<InstalledTeklaVersionRecord>();
            // The 64-bit view is read first. GetMainDirFromRegKey rejects a name already in the
            // list, so when both views hold the same installation, the 64-bit record is the one
            // kept.
            foreach (RegistryView registryView in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                AddTsInstallationsInRegistryView(registryView, versionList);
            }

            // Sorting by registry key name gives callers a stable, culture-ordered list whatever
            // order the registry enumerates keys in.
            versionList.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
            return versionList;
        }

        /// <summary>
        /// The package's version info holds (highest minimum, lowest maximum, listed versions). A
        /// version in the listed set counts as compatible even when it lies outside the range;
        /// otherwise the range test decides. A major/minor pair that TeklaVersion cannot parse, or
        /// a package whose version info cannot be read, gives false.
        /// </summary>
        public static bool IsPackageCompatibleWithTeklaVersion(string tepFilePath, int majorVersion, int minorVersion)
        {
            if (!TeklaVersion.TryParse(majorVersion + "." + minorVersion, out var teklaVersion))
            {
                return false;
            }

            var validVersions = TepProduct.GetValidVersionsForPackage(tepFilePath);
            if (validVersions == null)
            {
                return false;
            }

            var highestMinVersion = validVersions.Item1;
            var lowestMaxVersion = validVersions.Item2;
            var excludedVersions = validVersions.Item3;
            return excludedVersions.Any(version => version == teklaVersion) || teklaVersion.IsWithinRange(highestMinVersion, lowestMaxVersion);
        }

        /// <summary>
        /// Returns one of the three caller-supplied result objects, so callers can map the outcome
        /// onto their own enum or message. A descriptive name already present in the installed
        /// tracker wins first and returns alreadyInstalledresult. Otherwise oldversionResult is
        /// returned when the tracker reports a newer installed version, else okResult.
        /// </summary>
        public static object PackageVersionMayBeQueued(string packageFilePath, string dataDir, object okResult, object alreadyInstalledresult, object oldversionResult)
        {
            var tracker = new TepInstalledPackagesTracker(dataDir);
            var packageToCheck = TepPackageToInstallRecord.CreateRecordFromTepFile(packageFilePath);
            if (tracker.PackagesDescriptiveNamesList.Contains(packageToCheck.DescriptiveName))
            {
                return alreadyInstalledresult;
            }

            return tracker.ContainsNewerVersion(packageToCheck).Item1 ? oldversionResult : okResult;
        }

        /// <summary>
        /// Filters the installed versions with the same rule as
        /// IsPackageCompatibleWithTeklaVersion: a version in Item3 or within the Item1–Item2 range
        /// qualifies. Output keeps the input order. A null tuple or a null input list yields an
        /// empty list, never null.
        /// </summary>
        public static IList<InstalledTeklaVersionRecord> GetInstalledTeklaVersionsCompatibleWithPackage(Tuple<TeklaVersion, TeklaVersion, List<TeklaVersion>> versionInfoTuple, IEnumerable<InstalledTeklaVersionRecord> installedVersionsToConsider)
        {
            var compatibleVersions = new List<InstalledTeklaVersionRecord>();

            if (versionInfoTuple == null)
            {
                return compatibleVersions;
            }

            if (installedVersionsToConsider == null)
            {
                return compatibleVersions;
            }

            var highestMin = versionInfoTuple.Item1;
            var lowestMax = versionInfoTuple.Item2;
            var exclusions = versionInfoTuple.Item3;
            
            // Track matched names to avoid multiple matches if an excluded version also falls within the min and max version range
            var excludedVersionNames = new List<string>();

            foreach (var installedTsVersion in installedVersionsToConsider)
            {
                if (exclusions != null)
                {
                    foreach (TeklaVersion excludedVersion in exclusions)
                    {
                        if (excludedVersion == installedTsVersion.TeklaVersion)
                        {
                            excludedVersionNames.Add(installedTsVersion.Name);
                            compatibleVersions.Add(installedTsVersion);
                        }
                    }
                }

                // The name check keeps a version already added through the exclusion loop from
                // being added a second time by the range test.
                if (installedTsVersion.TeklaVersion.IsWithinRange(highestMin, lowestMax) && !excludedVersionNames.Contains(installedTsVersion.Name))
                {
                    excludedVersionNames.Add(installedTsVersion.Name);
                    compatibleVersions.Add(installedTsVersion);
                }
            }

            return compatibleVersions;
        }

        public static void MovePackageToCancelledInstallationsFolder(string activeTeklaVersionDataDir, string packageFilePath)
        {
            MovePackageFromQueueToHoldingFolder(activeTeklaVersionDataDir, packageFilePath, FileUtilities.CancelledInstallationsFolderName);
        }

        public static void MovePackageToInvalidTsepFilesFolder(string activeTeklaVersionDataDir, string packageFilePath)
        {
            MovePackageFromQueueToHoldingFolder(activeTeklaVersionDataDir, packageFilePath, FileUtilities.InvalidPackagesFolderName);
        }

        /// <summary>
        /// Opening the file as an Open Packaging Conventions package read-only is the whole test.
        /// Any exception, from a missing file to a corrupt archive, is logged and returns false.
        /// The package is disposed immediately.
        /// </summary>
        public static bool PackageIsReadable(string filePath)
        {
            try
            {
                using (Package.Open(filePath, FileMode.Open, FileAccess.Read))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.WriteErrorMessageToLog("Error when trying to read package:", filePath);
                Logger.Instance.WriteExceptionToLog(e);
            }

            return false;
        }

        /// <summary>
        /// Inserts "_" and the version between the file name and its extension. For example,
        /// C:\pkgs\tool.tsep with version 1.2 gives C:\pkgs\tool_1.2.tsep. A path with no folder
        /// part, no name or no extension returns null, as do an invalid path or a null version;
        /// every failure is logged.
        /// </summary>
        public static string AppendProductVersionToFileName(string filePath, Version version)
        {
            if (string.IsNullOrEmpty(filePath) || !IsValidPath(filePath))
            {
                Logger.Instance.WriteErrorMessageToLog($"Error - invalid file path: {filePath} - cannot append product version to file path.");
                return null;
            }

            if (version == null)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - version is null - cannot append product version to file path.");
                return null;
            }

            var packageFolder = Path.GetDirectoryName(filePath);
            var packageFilename = Path.GetFileNameWithoutExtension(filePath);
            var extension = Path.GetExtension(filePath);
            if (string.IsNullOrEmpty(packageFolder) || string.IsNullOrEmpty(packageFilename) || string.IsNullOrEmpty(extension))
            {
                Logger.Instance.WriteErrorMessageToLog($"Error - cannot break down path {filePath} into folder, filename and extension");
                return null;
            }

            try
            {
                return Path.Combine(packageFolder, packageFilename + "_" + version + extension);
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - unable to append product version to output file name.");
                Logger.Instance.WriteExceptionToLog(ex);
            }

            return null;
        }

        /// <summary>
        /// Validity here means only that Path.GetFullPath accepts the string. The file need not
        /// exist, and a relative path passes because it resolves against the current directory.
        /// </summary>
        public static bool IsValidPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            try
            {
                Path.GetFullPath(path);
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.WriteMessageToLog("Error - Input parameter not a valid file path:", path);
                Logger.Instance.WriteExceptionToLog(e);
            }

            return false;
        }

        /// <summary>
        /// Returns the resolved parent folder, or null when that parent is the path's root or the
        /// path cannot be resolved. Example: C:\a\b gives C:\a, while C:\a gives null because its
        /// parent C:\ is the root.
        /// </summary>
        internal static string GetParentPath(string path)
        {
            try
            {
                var fullPath = Path.GetFullPath(path);
                var root = Path.GetPathRoot(fullPath);
                var parentPath = Path.GetFullPath(Path.Combine(fullPath, ".."));
                return parentPath == root ? null : parentPath;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Takes the folder name just above a trailing \help segment. Trace: "C:\TS\2019.0\help\"
        /// is trimmed to "C:\TS\2019.0\help", cut to "C:\TS\2019.0", and returns "2019.0". A
        /// location not ending in \help returns null, and helpLocation must not be null.
        /// </summary>
        internal static string GetVersionStringFromHelpLocation(string helpLocation)
        {
            var tidyHelpLocation = helpLocation.TrimEnd('\\');
            if (!tidyHelpLocation.EndsWith(@"\help", StringComparison.CurrentCultureIgnoreCase))
            {
                return null;
            }

            // The search ignores case as the suffix test does, so a path ending in "\HELP" is found.
            var helpIndex = tidyHelpLocation.LastIndexOf(@"\help", StringComparison.OrdinalIgnoreCase);
            if (helpIndex == -1)
            {
                return null;
            }

            tidyHelpLocation = tidyHelpLocation.Substring(0, helpIndex).TrimEnd('\\');
            var versionTailIndex = tidyHelpLocation.LastIndexOf('\\');
            // Requires at least two characters after the last backslash; a one-character tail such
            // as "C:\TS\x" returns null. With no backslash at all the index is -1, so a whole
            // string of two or more characters is returned.
            if (versionTailIndex + 2 >= tidyHelpLocation.Length)
            {
                return null;
            }

            return tidyHelpLocation.Substring(versionTailIndex + 1);
        }

        /// <summary>
        /// Read-modify-write on the shared-file reference count. If the read fails the count is
        /// left untouched and false is returned. A missing registry entry reads as zero, so the
        /// first increment writes 1.
        /// </summary>
        internal static bool IncrementSharedFileCounter(string filePath)
        {
            try
            {
                if (GetSharedFileCount(filePath, out int count))
                {
                    count++;
                    return SetSharedFileCount(filePath, ref count);
                }
            }
            catch (Exception ex)
            {
                HandleRegistryAccessExceptions(filePath, ex);
            }
            
            return false;
        }

        /// <summary>
        /// A count already at zero is left alone and still reports true, so extra decrements are
        /// harmless. A count of one is written back as zero, which deletes the registry value. Only
        /// read or write failures give false.
        /// </summary>
        internal static bool DecrementSharedFileCounter(string filePath)
        {
            try
            {
                if (GetSharedFileCount(filePath, out int count))
                {
                    if (count > 0)
                    {
                        count--;
                        return SetSharedFileCount(filePath, ref count);
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                HandleRegistryAccessExceptions(filePath, ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The registry value name is the normalised, lowercased full path of the file. A missing
        /// key or value reads as count 0 with success, meaning the file is held by no one. Negative
        /// stored values are clamped to 0. A value that is not an int fails the cast, which is
        /// logged and gives false. HKLM is opened read-only in the process's default registry view.
        /// </summary>
        internal static bool GetSharedFileCount(string sharedFilePath, out int count)
        {
            var registryKeyPath = NormalisePath(sharedFilePath);
            count = 0;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(TepObjectConstants.SharedDllsRegKey);
                if (key == null)
                {
                    return true; // Key doesn't exist, all the files in this key are available to be overwritten.
                }

                var value = key.GetValue(registryKeyPath, null);
                if (value == null)
                {
                    return true;
                }

                count = Math.Max((int)value, 0);
            }
            catch (Exception e)
            {
                HandleRegistryAccessExceptions(registryKeyPath, e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// CreateSubKey opens the key writable and creates it if absent, which needs rights to
        /// write to HKLM. A count of zero or less removes the value rather than storing it, so zero
        /// and a missing entry look the same to GetSharedFileCount. Positive counts are stored as
        /// an int. The ref parameter is never changed here.
        /// </summary>
        internal static bool SetSharedFileCount(string sharedFilePath, ref int count)
        {
            var registryKeyPath = NormalisePath(sharedFilePath);
            try
            {
                using var key = Registry.LocalMachine.CreateSubKey(TepObjectConstants.SharedDllsRegKey);
                if (key == null)
                {
                    return false;
                }

                if (count <= 0 && key.GetValue(registryKeyPath) != null)
                {
                    key.DeleteValue(registryKeyPath);
                }

                if (count > 0)
                {
                    key.SetValue(registryKeyPath, count);
                }

                return true;
            }
            catch (Exception ex)
            {
                HandleRegistryAccessExceptions(registryKeyPath, ex);
            }

            return false;
        }

        /// <summary>
        /// Resolves the path to its full form and strips trailing separators. Example:
        /// "C:\Foo\Bar\" gives "c:\foo\bar". This form is the registry value name, so reads and
        /// writes of the same file must normalise alike to match.
        /// </summary>
        internal static string NormalisePath(string path, bool toLowercase = true)
        {
            string normalisedPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return toLowercase ? normalisedPath.ToLower() : normalisedPath;
        }

        /// <summary>
        /// Only the final segment is tested, so "C:\dir*\file.txt" returns false while
        /// "C:\dir\*.dll" returns true.
        /// </summary>
        internal static bool PathEndsWithWildcards(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            //If there is a leading / trailing % char in the path string (for example an env vbl) it will be included in the filename and this will cause a false detection of wildcards. The detection failing isn't a major problem, but we might as well catch it.
            string filename = Path.GetFileName(path.Replace("%", string.Empty));
            return filename.Contains("*") || filename.Contains("?");
        }

        /// <summary>
        /// For a path ending in the macro extension, the extension is cut off to a stem X and the
        /// compiled outputs X.dll, X.cs.dll, X.pdb and X.cs.pdb are returned. Any other path gives
        /// null. The suffix test is case-sensitive, though the cut position is found ignoring case.
        /// </summary>
        internal static List<string> GetMacroRuntimeFilePaths(string macroPath)
        {
            if (!macroPath.EndsWith(TepObjectConstants.TeklaMacroFileExtension))
            {
                return null;
            }

            var extensionsToReplaceWith = new[] { ".dll", ".cs.dll", ".pdb", ".cs.pdb" };
            var partPath = macroPath.Substring(0, macroPath.LastIndexOf(TepObjectConstants.TeklaMacroFileExtension, StringComparison.CurrentCultureIgnoreCase));
            return extensionsToReplaceWith.Select(newExtension => partPath + newExtension).ToList();
        }

        /// <summary>
        /// Lists every folder from just below the root down to the target, shallowest first. Trace:
        /// "C:\a\b" has root "C:\", leaving "a\b", which gives "C:\a" then "C:\a\b". A bare root or
        /// a relative path returns null, and errors are logged and return null.
        /// </summary>
        internal static List<string> GetFolderTree(string targetFolder)
        {
            var folders = new List<string>();
            try
            {
                // Get the root of the path, the root would be C:\ for example
                if (!Path.IsPathRooted(targetFolder))
                {
                    Logger.Instance.WriteErrorMessageToLog("Error - Target folder is not a rooted path.");
                    return null;
                }

                var root = Path.GetPathRoot(targetFolder);
                if (root == null)
                {
                    Logger.Instance.WriteErrorMessageToLog("Error - Target folder root is null.");
                    return null;
                }

                var targetFolderCopy = targetFolder;
                // A path such as "\a\b" is rooted but has no drive. Resolving it against the
                // current drive gives a root that can be stripped and rebuilt with a drive letter.
                if (root == @"\")
                {
                    targetFolderCopy = Path.GetFullPath(targetFolder);
                    root = Path.GetPathRoot(targetFolderCopy);
                }

                // Create the subfolder part of the unpack location
                var pathRegex = new Regex(Regex.Escape(root));
                // The root is escaped and only its first occurrence is removed, so the same text
                // appearing deeper in the path is kept.
                var subfolderPath = pathRegex.Replace(targetFolderCopy, string.Empty, 1).Trim();
                var subfolders = subfolderPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (!subfolders.Any())
                {
                    return null;
                }

                var basePath = root;
                for (var i = 0; i < subfolders.Count(); i++)
                {
                    basePath = Path.Combine(basePath, subfolders[i]);
                    folders.Add(basePath);
                }

                return folders;
            }
            catch (Exception processPackageException)
            {
                Logger.Instance.WriteExceptionToLog(processPackageException);
            }

            return null;
        }

        /// <summary>
        /// Creates each missing folder in GetFolderTree's shallow-to-deep order, so parents always
        /// exist before their children. Only folders this call creates are recorded in the
        /// installer's file tracker; existing ones are skipped and left unrecorded. The first
        /// failure stops the loop and returns false, and folders created before it stay recorded.
        /// </summary>
        internal static bool CreateFolderTree(TepInstaller unpacker, string targetFolder)
        {
            var folders = GetFolderTree(targetFolder);
            if (folders == null || !folders.Any())
            {
                return false;
            }

            foreach (var folder in folders)
            {
                if (Directory.Exists(folder))
                {
                    continue;
                }

                if (!FileUtilities.CreateDirectory(folder))
                {
                    Logger.Instance.WriteErrorMessageToLog("Error creating folder:", folder);
                    return false;
                }

                Logger.Instance.WriteMessageToLog("Created folder:", folder);
                unpacker.InstalledFileTracker.AddFolderRecord(folder);
            }

            return true;
        }

        /// <summary>
        /// The type tests are exact, so subclasses of the two permission exceptions fall through to
        /// the general shared-file message.
        /// </summary>
        private static void HandleRegistryAccessExceptions(string filePath, Exception ex)
        {
            if (ex.GetType() == typeof(System.Security.SecurityException) || ex.GetType() == typeof(UnauthorizedAccessException))
            {
                Logger.Instance.WriteErrorMessageToLog($@"Exception thrown when trying to open registry key {TepObjectConstants.SharedDllsRegKey} for writing - inadequate user rights,");
                Logger.Instance.WriteExceptionToLog(ex);
            }
            else
            {
                Logger.Instance.WriteErrorMessageToLog($"Exception thrown when trying to read shared file data from registry at {TepObjectConstants.SharedDllsRegKey} for file {filePath}");
                Logger.Instance.WriteExceptionToLog(ex);
            }
        }

        /// <summary>
        /// Opens HKLM in the given view and reads both Tekla Structures key locations, one per
        /// product generation. Each subkey name is treated as one installation. An exception
        /// abandons the rest of this view only; the caller still reads the other view.
        /// </summary>
        private static void AddTsInstallationsInRegistryView(RegistryView registryView, ICollection<InstalledTeklaVersionRecord> versionList)
        {
            try
            {
                using var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
                foreach (var registrySoftwareKeyPath in new[] { TepObjectConstants.TsKeyPath2019AndLater, TepObjectConstants.TsKeyPathPre2019 })
                {
                    using var key = localKey.OpenSubKey(registrySoftwareKeyPath);
                    if (key == null)
                    {
                        continue;
                    }

                    foreach (var versionLongName in key.GetSubKeyNames())
                    {
                        AddVersionRecordForInstallation(key, versionLongName, versionList);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteErrorMessageToLog("Exception thrown when trying to read the tekla structures version information from a registry view");
                Logger.Instance.WriteExceptionToLog(ex);
            }
        }

        /// <summary>
        /// A record is added only when the setup subkey exists and the version, EnvDir, MainDir and
        /// bin folder all resolve. The || chain stops at the first failure in that order. The
        /// executable's folder is chosen by which candidate holds the Tekla Structures executable,
        /// and an installation with neither candidate is skipped silently.
        /// </summary>
        private static void AddVersionRecordForInstallation(RegistryKey localKey, string versionLongName, ICollection<InstalledTeklaVersionRecord> versionList)
        {
            using var setupKey = localKey.OpenSubKey(versionLongName + TepObjectConstants.SetupPath);
            if (setupKey == null)
            {
                return;
            }

            if (!GetVersionFromRegKey(setupKey, out var teklaVersion) || !GetEnvDirFromRegKey(setupKey, out var envDir) || !GetMainDirFromRegKey(versionLongName, versionList, setupKey, out var mainDir))
            {
                return;
            }

            if (!GetBinFolder(setupKey, envDir, out var versionDirString, out var tsBinDirNt))
            {
                return;
            }

            // The key named by WorkTsepRegistryKey uses the plain EnvDir and MainDir folders.
            // Every other key uses EnvDir\<version dir> for the inside folder and MainDir\<version
            // dir>\nt\bin for the preferred executable folder.
            var insideSafeDir = versionLongName.Equals(TepObjectConstants.WorkTsepRegistryKey, StringComparison.InvariantCultureIgnoreCase) ? envDir.TrimEnd(Path.DirectorySeparatorChar) : tsBinDirNt;
            var safeExe = versionLongName.Equals(TepObjectConstants.WorkTsepRegistryKey, StringComparison.InvariantCultureIgnoreCase) ? mainDir.TrimEnd(Path.DirectorySeparatorChar) : Path.Combine(mainDir, versionDirString, "nt", "bin");
            // Fallback when the nt\bin folder lacks the executable. With MainDir "C:\TS" and
            // version dir "2020.0", the candidates are C:\TS\2020.0\nt\bin and then
            // C:\TS\2020.0\bin.
            var unsafeExe = Path.Combine(mainDir, versionDirString, "bin");
            if (File.Exists(Path.Combine(safeExe, TepObjectConstants.TeklaStructuresAppName)))
            {
                versionList.Add(new InstalledTeklaVersionRecord(versionLongName, teklaVersion, insideSafeDir, safeExe));
            }
            else if (File.Exists(Path.Combine(unsafeExe, TepObjectConstants.TeklaStructuresAppName)))
            {
                versionList.Add(new InstalledTeklaVersionRecord(versionLongName, teklaVersion, insideSafeDir, unsafeExe));
            }
        }

        /// <summary>
        /// An empty MainDir fails this step. So does a name already in the list, which is how one
        /// installation seen in both registry views ends up with a single record.
        /// </summary>
        private static bool GetMainDirFromRegKey(string versionLongName, IEnumerable<InstalledTeklaVersionRecord> versionList, RegistryKey setupKey, out string mainDir)
        {
            mainDir = setupKey.GetValue("MainDir")?.ToString();
            return !string.IsNullOrEmpty(mainDir) && versionList.All(item => item.Name != versionLongName);
        }

        /// <summary>
        /// Only absence of the value fails. An EnvDir present but empty still returns true, with an
        /// empty string.
        /// </summary>
        private static bool GetEnvDirFromRegKey(RegistryKey setupKey, out string envDir)
        {
            var rawEnvDir = setupKey.GetValue("EnvDir");
            envDir = rawEnvDir == null ? string.Empty : rawEnvDir.ToString();
            return rawEnvDir != null;
        }

        /// <summary>
        /// The raw value must survive RationalizeVersionString and parse as a TeklaVersion that
        /// reports itself TEP-compatible. TryParse receives the raw string, not the rationalized
        /// one. On any failure before parsing, version stays null.
        /// </summary>
        private static bool GetVersionFromRegKey(RegistryKey setupKey, out TeklaVersion version)
        {
            version = null;

            var rawVersion = setupKey.GetValue("Version");
            return rawVersion != null && !string.IsNullOrWhiteSpace(RationalizeVersionString(rawVersion.ToString())) && TeklaVersion.TryParse(rawVersion.ToString(), out version) && version.IsTepCompatibleVersion();
        }

        /// <summary>
        /// Prefers the TSVersionDir value. When it is absent or empty, the version folder name is
        /// taken from HelpLocation via GetVersionStringFromHelpLocation. The target folder is
        /// EnvDir joined with that name, and false means neither source gave one.
        /// </summary>
        private static bool GetBinFolder(RegistryKey setupKey, object envDir, out string versionDirString, out string targetDir)
        {
            versionDirString = null;
            targetDir = null;

            var rawTsVersionDir = setupKey.GetValue("TSVersionDir");
            if (rawTsVersionDir != null && !string.IsNullOrEmpty(rawTsVersionDir.ToString()))
            {
                versionDirString = rawTsVersionDir.ToString();
                targetDir = Path.Combine(envDir.ToString(), versionDirString);
            }
            else
            {
                var rawHelpLocation = setupKey.GetValue("HelpLocation");
                if (rawHelpLocation == null || string.IsNullOrEmpty(rawHelpLocation.ToString()))
                {
                    return false;
                }

                versionDirString = GetVersionStringFromHelpLocation(rawHelpLocation.ToString());
                if (string.IsNullOrEmpty(versionDirString))
                {
                    return false;
                }

                targetDir = Path.Combine(envDir.ToString(), versionDirString);
            }

            return true;
        }

        /// <summary>
        /// Copies the package into the named holding folder under the version's extension records
        /// folder, overwriting any same-named copy. The finally block deletes the queued package in
        /// every case: after a successful copy, after an early return, and after a failed copy. A
        /// package can therefore leave the queue without reaching the holding folder. Delete
        /// failures are logged only.
        /// </summary>
        private static void MovePackageFromQueueToHoldingFolder(string activeTeklaVersionDataDir, string packageFilePath, string holdingFolderName)
        {
            try
            {
                string holdingFolderPath = Path.Combine(GetExtensionsRecordsFolderPathForVersion(activeTeklaVersionDataDir), holdingFolderName);
                Logger.Instance.WriteMessageToLog($"Moving package {packageFilePath} to the {holdingFolderName} folder.");
                // A file occupying the folder's name would make directory creation fail, so this
                // case is logged and the move stops, though the queued file is still deleted.
                if (File.Exists(holdingFolderPath))
                {
                    Logger.Instance.WriteErrorMessageToLog("A file exists with the name of the target folder - unable to create folder:", holdingFolderPath);
                    return;
                }

                if (!Directory.Exists(holdingFolderPath))
                {
                    FileUtilities.CreateDirectory(holdingFolderPath);
                    // The folder is checked again rather than trusting CreateDirectory's result,
                    // because copying into a missing folder would throw.
                    if (!Directory.Exists(holdingFolderPath))
                    {
                        Logger.Instance.WriteErrorMessageToLog($"Failed to create the {holdingFolderName} folder {holdingFolderPath}.");
                        return;
                    }
                }

                var filename = Path.GetFileName(packageFilePath);
                if (filename == null)
                {
                    return;
                }

                var holdingFolderPackageFilePath = Path.Combine(holdingFolderPath, filename);
                File.Copy(packageFilePath, holdingFolderPackageFilePath, true);
                Logger.Instance.WriteMessageToLog($"Successfully copied the package to the {holdingFolderName} folder.");
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteMessageToLog($"Unexpected error when moving the package to the {holdingFolderName} folder.");
                Logger.Instance.WriteExceptionToLog(ex);
            }
            finally
            {
                try
                {
                    File.Delete(packageFilePath);
                    Logger.Instance.WriteMessageToLog("Successfully deleted the package from the installation queue folder.");
                }
                catch (Exception ex)
                {
                    Logger.Instance.WriteMessageToLog($"Unexpected error when trying to delete the tsep file: {packageFilePath} from the installation queue.");
                    Logger.Instance.WriteExceptionToLog(ex);
                }
            }
        }
    }
}
