/*
 * Describes one file entry of an installation package: it is read from an XML element, written
 * into an OPC package when the package is built, and copied from the unpacked package into a
 * resolved target folder when it is installed. An entry names a single file or a wildcard pattern.
 * For a pattern, packaging stores each match under the parameterised source directory and adds
 * zero-length placeholder parts so that empty folders are carried too; installing recreates those
 * folders but never copies the placeholders. Each installed file is first checked by file version;
 * the existing copy is saved for rollback (and also kept when Backup is set), then deleted and
 * replaced. Its permissions are then restored and it is recorded in the installer's trackers.
 * State is shared only through the installer passed in and the package being written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security.AccessControl;
using System.Threading.Tasks;
using System.Xml;
using DotNetKit;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
    /// <summary>
    /// Instances are built by CreateFromXmlElement or the constructor and then used either by
    /// AddToPackage at build time or by Install at install time. The two paths share only
    /// SourcePath, whose location URI links a package part to the unpacked file.
    /// </summary>
    public class TepFile : TepComponentElement
    {
        /// <summary>
        /// Reserved name for zero-length placeholder parts that stand for an empty source folder.
        /// AddToPackage refuses a source file with this name, and wildcard install creates the
        /// folder that holds it but never copies it; both comparisons ignore case.
        /// </summary>
        private const string DummyFileName = "TSEP folder placeholder.tmp";

        /// <summary>
        /// Stores the values as given without checks; CreateFromXmlElement is where attributes are
        /// validated and yes/no strings turned into these flags.
        /// </summary>
        public TepFile(string objectId, TepPath sourcePath, TepPath targetPath, bool keyPath, bool backup,
                       bool shared, bool searchRecursive)
            : base(objectId)
        {
            this.SourcePath = sourcePath;
            this.TargetPath = targetPath;
            this.KeyPath = keyPath;
            this.Backup = backup;
            this.Shared = shared;
            this.Recursive = searchRecursive;
        }

        /// <summary>
        /// Parameterised source path. At build time it is resolved through the caller's paths
        /// handler. At install time its location URI string is combined with the installer's temp
        /// folder to give the path of the unpacked copy.
        /// </summary>
        public TepPath SourcePath { get; private set; }

        /// <summary>
        /// Parameterised target folder, not a file path: Install resolves it through the
        /// definition's TargetPathsHandler, and the file name is always taken from the source.
        /// </summary>
        internal TepPath TargetPath { get; private set; }

        private bool KeyPath { get; set; }

        /// <summary>
        /// When true, an existing target file gets a kept backup through TryBackupTargetFile in
        /// addition to the rollback copy, and that backup's name is stored with the installed file
        /// record.
        /// </summary>
        private bool Backup { get; set; }

        /// <summary>
        /// Shared flag from the definition. InstallFile also treats a file as shared when a shared
        /// install count already exists for its target, and every shared target is added to the
        /// installer's SharedFiles.
        /// </summary>
        private bool Shared { get; set; }

        /// <summary>
        /// Decides whether packaging a wildcard entry searches subfolders, both for matching files
        /// and for empty folders. Installing a wildcard entry always searches every subfolder of
        /// the unpacked folder, so it picks up whatever depth was packaged.
        /// </summary>
        private bool Recursive { get; set; }

        /// <summary>
        /// Builds an entry from the Id, Source, Target, KeyPath, Backup, Shared and Recursive
        /// attributes, or logs and returns null when they fail validation, so callers must check
        /// for null. An absent attribute reads as an empty string: that counts as missing for the
        /// three required attributes and as "no" for the four options. Options accept only yes or
        /// no in any case, so Backup="True" makes the whole element invalid.
        /// </summary>
        public static TepFile CreateFromXmlElement(XmlElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepFile", "CreateFromXmlElement", "element", false));
            }
            string objectId = element.GetAttribute("Id");
            string sourcePathString = element.GetAttribute("Source");
            string targetPathString = element.GetAttribute("Target");
            string keyPathString = element.GetAttribute("KeyPath");
            string backupString = element.GetAttribute("Backup");
            string sharedString = element.GetAttribute("Shared");
            string recursiveString = element.GetAttribute("Recursive");

            // The option strings are passed by ref because ValidateData replaces empty ones with
            // "no". After a valid result each one is "yes" or "no" in some casing, so the
            // conversions below never see an empty or other value.
            bool dataValid = ValidateData(objectId, sourcePathString, targetPathString,
                                          ref keyPathString, ref backupString, ref sharedString, ref recursiveString);

            if (dataValid)
            {
                // The comparison is made after lowering, so "YES" and "Yes" give true and "No"
                // gives false.
                bool keyPath = keyPathString.ToLowerInvariant() == "yes";
                bool backup = backupString.ToLowerInvariant() == "yes";
                bool shared = sharedString.ToLowerInvariant() == "yes";
                bool recursive = recursiveString.ToLowerInvariant() == "yes";
                return new TepFile(objectId, new TepPath(sourcePathString),
                                   new TepPath(targetPathString), keyPath, backup, shared, recursive);
            }

            Logger.Instance.WriteErrorMessageToLog(string.Format("Error - Xml element for file with Id = {0} is invalid.", objectId));
            return null;
        }

        /// <summary>
        /// Resolves the target folder and then the unpacked source file; a failure in either
        /// returns false before anything on disk changes. A target folder inside an environment
        /// that the tracker reports as missing is skipped and counted as success. Otherwise the
        /// folder is created if needed, and the single file or each wildcard match is installed;
        /// the result of that step is what is returned.
        /// </summary>
        public override bool Install(TepInstaller unpacker)
        {
            if (unpacker == null)
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepFile", "Install", "unpacker", false));
            }

            string targetFolder;
            string sourceFile;
            string fileName;

            if (!GetResolvedTargetFolderPath(unpacker, out targetFolder) || 
                !GetResolvedSourcePathAndFileName(unpacker, out sourceFile, out fileName))
            {
                return false;
            }

            // Returning true lets the rest of the installation continue; the file is neither
            // copied nor recorded.
            if (unpacker.EnvironmentsTracker.TargetFolderIsInMissingEnvironment(targetFolder))
            {
                Logger.Instance.WriteMessageToLog(string.Format("Skipping installation of file: {0} to folder: {1} as this path is inside an environment that has not been installed.", fileName, targetFolder)); 
                Logger.Instance.WriteBlankLine();
                return true;
            }
            if (!CreateTargetFolderIfMissing(unpacker, targetFolder))
            {
                return false;
            }

            var success = true;
            // The file name taken from the source decides the branch: a pattern installs every
            // match below its folder, and a plain name installs that one file.
            if (TepObjectUtilities.PathEndsWithWildcards(fileName))
            {
                success = InstallFilesByWildcard(unpacker, sourceFile, fileName, targetFolder);
            }
            else
            {
                success = InstallFile(unpacker, sourceFile, targetFolder, fileName);
            }

            // Runs after either branch, whatever its outcome, over every .exe anywhere below the
            // target folder, including executables this entry did not install. The calls run in
            // parallel, and an exception from any of them surfaces from Parallel.ForEach as an
            // AggregateException rather than as a false result.
            Parallel.ForEach(Directory.GetFiles(targetFolder, "*.exe", SearchOption.AllDirectories),
                (fileExe) => AppConfigHelpers.NormalizeAppConfigForApplicationExe(fileExe, null, null));
            return success;
        }

        /// <summary>
        /// Writes this entry's source into the package and returns false on any failure, which it
        /// logs. foundEnvIniFiles is only ever set to true here, by PackageFile, when an env_*.ini
        /// file is met, so a caller can accumulate it over many entries. expectEnvIniFiles decides
        /// whether such a file may be packaged or instead fails the entry.
        /// </summary>
        internal bool AddToPackage(Package package, TepPathsHandler sourcePathDictionary, ref bool foundEnvIniFiles, bool expectEnvIniFiles)
        {
            if (sourcePathDictionary == null)
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage(
                    "TepFile", "AddToPackage", "sourcePathDictionary", false));
            }

            // The source is resolved through the handler supplied by the caller; a null or empty
            // result ends the call.
            string resolvedFilePath = sourcePathDictionary.GetResolvedPath(SourcePath.ParameterisedPath);
            if (string.IsNullOrEmpty(resolvedFilePath))
            {
                Logger.Instance.WriteErrorMessageToLog("Error - null or empty resolved source file path, cannot add to package the file with Id: ", ObjectId);
                return false;
            }

            string fileName = Path.GetFileName(resolvedFilePath);

            // The reserved placeholder name is refused for real sources, because wildcard install
            // never copies files of that name.
            if (string.Equals(fileName, DummyFileName, StringComparison.CurrentCultureIgnoreCase))
            {
                Logger.Instance.WriteErrorMessageToLog(string.Format("Error - the file name {0} is reserved, cannot add to package file with Id: {1}",
                    DummyFileName, ObjectId));
                return false;
            }

            // The normalised folder is both the wildcard search root and the prefix that the
            // parameterised directory replaces when a part location is formed. That is why
            // PackageWildcardFiles normalises the found paths the same way before the replacement.
            string fileFolder = TepObjectUtilities.NormalisePath(Path.GetDirectoryName(resolvedFilePath), false);

            // A plain name must exist as a file and is stored at SourcePath's own location URI; no
            // folder search or placeholder is involved.
            if (!TepObjectUtilities.PathEndsWithWildcards(resolvedFilePath))
            {
                if (File.Exists(resolvedFilePath))
                {
                    if (!PackageFile(package, resolvedFilePath, SourcePath.GetLocationUri(), ref foundEnvIniFiles, expectEnvIniFiles))
                    {
                        return false;
                    }
                    return true;
                }

                Logger.Instance.WriteErrorMessageToLog("Error - source file missing, cannot add to package file:", resolvedFilePath);
                return false;
            }

            if (Directory.Exists(fileFolder))
            {
                // Here fileName is the pattern, and Recursive decides whether subfolders are
                // searched.
                var foundFiles = Directory.GetFiles(fileFolder, fileName, Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                // Real folder paths are replaced by this parameterised directory to form part
                // locations. For example, with fileFolder C:\src\data and parameterised directory
                // P, the file C:\src\data\sub\a.dll is stored at P\sub\a.dll.
                string folderLocationString = SourcePath.ParameterisedDirectory;
                bool success = true;
                if (foundFiles.Any())
                {
                    // PackageWildcardFiles tries every match even after a failure, and its result
                    // is folded into success so that the placeholder steps below still run.
                    success &= PackageWildcardFiles(package, ref foundEnvIniFiles, expectEnvIniFiles, fileFolder, foundFiles, folderLocationString);
                }
                // Empty means no subfolders and no files at all, whatever the pattern; a folder
                // holding only non-matching files is not empty and gets no placeholder.
                var foundEmptyFolders = GetEmptyDirectories(fileFolder);
                // With no empty folders, the only extra case is a pattern that matches nothing.
                // Then a single placeholder is stored at the folder root so that the target folder
                // is still created at install.
                if (!foundEmptyFolders.Any())
                {
                    if (!foundFiles.Any())
                    {
                        // This path does not exist on disk; PackageFile is told it is a
                        // placeholder and writes a zero-length part instead of opening a file.
                        string placeholderFileName = TepObjectUtilities.NormalisePath(Path.Combine(fileFolder, DummyFileName), false);
                        string placeholderFileLocation = placeholderFileName.Replace(fileFolder, folderLocationString);
                         // Standard files are uri escaped so need to uri escape the placeholder file that we are going to add.
                        success &= PackageFile(package, placeholderFileName, TepPath.GetLocationUri(placeholderFileLocation), ref foundEnvIniFiles, expectEnvIniFiles, true);
                    }
                    return success;
                }
                // Each empty folder gets its own placeholder part, which wildcard install turns
                // back into an empty folder. In this branch no root placeholder is written even
                // when the pattern matched nothing, because the root holds the empty folders.
                foreach (var folder in foundEmptyFolders)
                {
                    string placeholderFileName = TepObjectUtilities.NormalisePath(Path.Combine(folder, DummyFileName), false);
                    string placeholderFileLocation = placeholderFileName.Replace(fileFolder, folderLocationString);
                    // Standard files are uri escaped so need to uri escape the placeholder file that we are going to add.
                    success &= PackageFile(package, placeholderFileName, TepPath.GetLocationUri(placeholderFileLocation), ref foundEnvIniFiles, expectEnvIniFiles, true);
                }
                return success;
            }

            // A wildcard whose folder is missing fails the entry, just as a missing single file
            // does.
            Logger.Instance.WriteErrorMessageToLog("Error - source folder missing, cannot add to package file:", resolvedFilePath);
            return false;
        }
        
        /// <summary>
        /// Decides whether the unpacked file may replace the target by comparing FileVersionInfo. A
        /// missing target, or a target with no file version, always allows it; a versioned target
        /// with an unversioned new file does not. Otherwise only the major and then the minor parts
        /// count, and ties allow replacement. Target 2.5 against new 2.4 refuses, 2.4 against 3.0
        /// allows, and 2.5.9 against 2.5.1 allows because build parts are ignored.
        /// </summary>
        private static bool NewFileVersionMayBeInstalled(string targetFilePath, string newFilePath)
        {
            if (!File.Exists(targetFilePath))
            {
                return true;
            }
            var targetFileVersionInfo = FileVersionInfo.GetVersionInfo(targetFilePath);
            var newFileVersionInfo = FileVersionInfo.GetVersionInfo(newFilePath);
            // Both alternatives reduce to the target having no file version, whatever the new file
            // has.
            if ((targetFileVersionInfo.FileVersion == null && newFileVersionInfo.FileVersion != null) ||
                (targetFileVersionInfo.FileVersion == null && newFileVersionInfo.FileVersion == null))
            {
                return true;
            }
            if (targetFileVersionInfo.FileVersion != null && newFileVersionInfo.FileVersion == null)
            {
                return false;
            }
            if (targetFileVersionInfo.FileMajorPart > newFileVersionInfo.FileMajorPart)
            {
                return false;
            }
            if (targetFileVersionInfo.FileMajorPart == newFileVersionInfo.FileMajorPart &&
                targetFileVersionInfo.FileMinorPart > newFileVersionInfo.FileMinorPart)
            {
                return false;
            }
            return true;
        }
    
        /// <summary>
        /// Copies the unpacked file over the target path, then restores the old file's read-only
        /// flag and access rules and gives users full control. It then records the file in
        /// InstalledFileTracker with its checksum, backup name and effective shared flag.
        /// Exceptions from File.Copy are not caught here and reach InstallFile's handler. A failure
        /// after the copy returns false and leaves the new file in place.
        /// </summary>
        private static bool InstallFileFromPackage(TepInstaller unpacker, string sourceFile, string targetFolder, string targetFilePath, bool wasReadOnly, FileSecurity accessControl, string backedUpFileName, bool shared)
        {
            Logger.Instance.WriteMessageToLog("Copying:", sourceFile);
            Logger.Instance.WriteMessageToLog("To:", targetFolder);
            File.Copy(sourceFile, targetFilePath, true);
            // Checks that the copy produced the file before any attribute is changed.
            if (File.Exists(targetFilePath))
            {
                Logger.Instance.WriteMessageToLog("Copy successful.");
                // Setting IsReadOnly through FileInfo changes the attribute on disk at once.
                // wasReadOnly is false when no file existed before, so a fresh install is left
                // writable.
                FileInfo info = new FileInfo(targetFilePath)
                {
                    IsReadOnly = wasReadOnly
                };
                // Null when there was no earlier file or the platform offered no access rules; in
                // that case no saved rules are applied.
                if (accessControl != null)
                {
                    try
                    {
                        info.SetAccessControl(accessControl);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        Logger.Instance.WriteErrorMessageToLog("Error - Unable to copy original file's access rule to new file due to not having required permissions.");
                        return false;
                    }
                    catch (Exception exception2)
                    {
                        Logger.Instance.WriteErrorMessageToLog("Error - Unable to copy original file's access rule to new file - see exception details below:");
                        Logger.Instance.WriteExceptionToLog(exception2);
                        return false;
                    }
                }
                // Runs after any saved rules are restored; a failure here fails the install even
                // though the file has already been copied.
                if (!FileUtilities.GiveUsersFullControlOfFile(targetFilePath))
                {
                    return false;
                }
                // The checksum is taken from the installed copy and stored with backedUpFileName,
                // which is null unless a kept backup was made.
                string md5Hash = FileUtilities.GetCheckSum(targetFilePath);
                unpacker.InstalledFileTracker.AddFileRecord(backedUpFileName, targetFilePath, md5Hash, shared);
                return true;
            }
            Logger.Instance.WriteErrorMessageToLog("Error copying file.");
            return false;
        }

        /// <summary>
        /// Returns true for an existing folder, otherwise the result of CreateFolderTree; any
        /// exception, such as one for an invalid path, is logged and turned into false.
        /// </summary>
        private static bool CreateTargetFolderIfMissing(TepInstaller installer, string targetFolder)
        {
            try
            {
                if (Directory.Exists(targetFolder))
                {
                    return true;
                }
                Logger.Instance.WriteMessageToLog("Target folder does not exist - trying to create:", targetFolder);
                return TepObjectUtilities.CreateFolderTree(installer, targetFolder);
            }
            catch (Exception exception)
            {
                Logger.Instance.WriteExceptionToLog(exception);
            }

            return false;
        }

        /// <summary>
        /// Fills in the option defaults first, so only Id, Source and Target are truly required.
        /// Source must also pass TepPath.ValidData, and every option must read yes or no. Recursive
        /// set to yes on a non-wildcard source is only logged and does not change the result.
        /// </summary>
        private static bool ValidateData(string id, string sourcePath, string targetPath,
                                         ref string keyPath, ref string backupString,
                                         ref string sharedString, ref string recursiveString)
        {
            SetOptionalParametersToDefaults(sourcePath, ref keyPath, ref backupString, ref sharedString, ref recursiveString);

            bool isValid = !string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(sourcePath) && !string.IsNullOrEmpty(targetPath)
                           && TepPath.ValidData(sourcePath) && StringsAllYesOrNo(id, new[] { keyPath, backupString, sharedString, recursiveString });

            if (sourcePath != null && string.Equals(recursiveString, "yes", StringComparison.CurrentCultureIgnoreCase) && 
                !TepObjectUtilities.PathEndsWithWildcards(sourcePath))
            {
                Logger.Instance.WriteErrorMessageToLog(string.Format("Non-fatal error - the file with Id = {0} has 'Recursive' set to 'yes' but is not a wildcard file specification.", id));
            }

            return isValid;
        }

        /// <summary>
        /// Returns true when every string is yes or no, ignoring case, and also for an empty
        /// sequence. The strings must be non-null, which the defaults step ensures here. Once one
        /// fails, &amp;&amp; skips testing the rest, but Aggregate still walks the whole sequence.
        /// </summary>
        private static bool StringsAllYesOrNo(string id, IEnumerable<string> stringsToTest)
        {
            bool valid = stringsToTest.Aggregate(true, (current, stringToTest) => current &&
                                                                                  (stringToTest.ToLowerInvariant() == "yes" || stringToTest.ToLowerInvariant() == "no"));

            if (!valid)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - one or more of the Yes/No options for the file with id: " + id + " is neither Yes or No.");
            }
            return valid;
        }

        /// <summary>
        /// Replaces only null or empty option strings with "no". A value such as " yes" with spaces
        /// is left as it is and later fails validation.
        /// </summary>
        private static void SetOptionalParametersToDefaults(string sourcePath, ref string keyPath, ref string backupString, 
                                                            ref string sharedString, ref string recursiveString)
        {
            if (string.IsNullOrEmpty(keyPath))
            {
                keyPath = "no";
            }
            if (string.IsNullOrEmpty(backupString))
            {
                backupString = "no";
            }
            if (string.IsNullOrEmpty(sharedString))
            {
                sharedString = "no";
            }
            if (string.IsNullOrEmpty(recursiveString))
            {
                recursiveString = "no";
            }
        }

        /// <summary>
        /// Prepares an existing target for replacement, and does nothing when there is none,
        /// leaving the ref values as the caller set them. The order is: make a rollback copy;
        /// capture the read-only flag and access rules; clear the flag so the delete can succeed;
        /// register the copy with BackupFileTracker; optionally make a kept backup; only then
        /// delete the target. Any failure returns false, which stops InstallFile from copying.
        /// </summary>
        private bool CreateRollbackAndBackupCopyOfTargetFile(TepInstaller unpacker, string targetFilePath, string sourceFile, ref FileSecurity accessControl, 
                                                             ref bool wasReadOnly, ref string backedUpFileName)
        {
            if (!File.Exists(targetFilePath))
            {
                return true;
            }

            // The rollback copy sits beside the unpacked source in the temp folder, not beside the
            // target: for TEMP\bin\a.dll it is TEMP\bin\a.dll.bak.
            string backupFilePath = sourceFile + ".bak";
            if (!FileUtilities.BackupTargetFileForRollback(targetFilePath, backupFilePath))
            {
                Logger.Instance.WriteErrorMessageToLog("Error - Unable to create backup of file:", targetFilePath);
                return false;
            }

            FileInfo targetInfo = new FileInfo(targetFilePath);
            try
            {
                accessControl = targetInfo.GetAccessControl();
            }
            catch (PlatformNotSupportedException)
            {
                // The platform has no file access rules to keep, as under Mono: go on with none.
                accessControl = null;
            }
            // The flag is read before it is cleared so that InstallFileFromPackage can set it
            // again on the new file.
            wasReadOnly = targetInfo.IsReadOnly;
            targetInfo.IsReadOnly = false;
            // Protecting the rules with preserveInheritance true turns inherited entries into
            // explicit ones. Reapplying them to the new file then keeps the old file's effective
            // rules, not only what the folder passes down. The call is null-conditional because
            // the platform may have no rules.
            accessControl?.SetAccessRuleProtection(true, true);
            unpacker.BackupFileTracker.Add(backupFilePath, targetFilePath, accessControl);

            // Backup is checked first, so TryBackupTargetFile runs only for entries that ask for a
            // kept backup; the name it returns ends up in the installed file record.
            if (Backup && !FileUtilities.TryBackupTargetFile(targetFilePath, accessControl, wasReadOnly, out backedUpFileName))
            {
                Logger.Instance.WriteErrorMessageToLog("Error - Unable to create backup of file:", targetFilePath);
                return false;
            }

            Logger.Instance.WriteMessageToLog("Deleting existing file:", targetFilePath);
            // Because the target is deleted before the copy, a failure between here and the copy
            // leaves only the rollback copy.
            if (!FileUtilities.DeleteFile(targetFilePath))
            {
                Logger.Instance.WriteErrorMessageToLog("Error removing original file.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The source location URI string is combined with the installer's temp folder to give the
        /// unpacked path. Its last segment is the file name or wildcard pattern; a path ending in a
        /// separator yields an empty name and fails.
        /// </summary>
        private bool GetResolvedSourcePathAndFileName(TepInstaller unpacker, out string sourceFile, out string fileName)
        {
            sourceFile = Path.Combine(unpacker.TempFolder, SourcePath.GetLocationUriString());
            fileName = Path.GetFileName(sourceFile);
            if (string.IsNullOrEmpty(fileName))
            {
                Logger.Instance.WriteErrorMessageToLog("Error - Unable to parse file name from:", sourceFile);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only a null resolved path fails here; an empty string is passed on to the later steps.
        /// </summary>
        private bool GetResolvedTargetFolderPath(TepInstaller unpacker, out string targetFolder)
        {
            targetFolder = unpacker.InstallationDefinition.TargetPathsHandler.GetResolvedPath(TargetPath.ParameterisedPath);
            if (targetFolder != null)
            {
                return true;
            }
            Logger.Instance.WriteErrorMessageToLog("Error - Unable to get target path for file with id:", ObjectId);
            return false;
        }

        /// <summary>
        /// Installs one file and also returns true when the target is deliberately left alone. An
        /// existing .exe.config is overwritten and normalised without a version check, backup or
        /// tracking, and a failure there is only logged. A target that NewFileVersionMayBeInstalled
        /// says must stay is kept and not recorded. Otherwise the target is backed up and replaced,
        /// shared targets are added to SharedFiles, and an .exe has its config normalised. Any
        /// exception is logged and returns false.
        /// </summary>
        private bool InstallFile(TepInstaller unpacker, string sourceFile, string targetFolder, string fileName)
        {
            try
            {
                string targetFilePath = Path.Combine(targetFolder, fileName);
                Logger.Instance.WriteBlankLine();
                Logger.Instance.WriteMessageToLog("Installing file: " + targetFilePath);

                int numInstalledFilesAlready;
                // Once any install count exists for the target, this file is shared even if the
                // definition says it is not. The definition's own Shared value is left as it is,
                // so later files of a wildcard entry are not made shared by this one.
                bool shared = TepObjectUtilities.GetSharedFileCount(targetFilePath, out numInstalledFilesAlready) &&
                                                                                      numInstalledFilesAlready >= 1 || Shared;

                // True when the target file already exists; both shortcuts below apply only then.
                bool backupExists = File.Exists(targetFilePath);

                // The suffix test is case-sensitive, so an existing App.exe.config takes this path
                // but APP.EXE.CONFIG goes through the normal one.
                if ((backupExists && targetFilePath.EndsWith(".exe.config")))
                {
                    try
                    {
                        File.Copy(sourceFile, targetFilePath, true);
                        AppConfigHelpers.NormalizeAppConfig(targetFilePath, null, null);
                    }
                    catch (Exception exception)
                    {
                        Logger.Instance.WriteMessageToLog("Failed to override " + targetFilePath + ": Patching did not happen, likely this app will not work : " + exception.Message);
                    }
                    // Returns true even when the overwrite failed, so a config problem never fails
                    // the installation.
                    return true;
                }

                // Nothing is copied or recorded when the existing version is kept.
                if (backupExists && !NewFileVersionMayBeInstalled(targetFilePath, sourceFile))
                {
                    return true;
                }

                FileSecurity accessControl = null;
                bool wasReadOnly = false;
                string backedUpFileName = null;

                // && short-circuits, so the copy is attempted only when preparing the old target
                // succeeded.
                if (!(CreateRollbackAndBackupCopyOfTargetFile(unpacker,targetFilePath, sourceFile, ref accessControl,
                                                              ref wasReadOnly, ref backedUpFileName) &&
                      InstallFileFromPackage(unpacker,sourceFile, targetFolder, targetFilePath, wasReadOnly,
                                             accessControl, backedUpFileName, shared)))
                {
                    return false;
                }

                if (shared)
                {
                    unpacker.SharedFiles.Add(targetFilePath);
                }

                // The test ignores case, so App.EXE also gets its config normalised; every other
                // file is finished at this point.
                if (!targetFilePath.EndsWith(".exe", StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
                AppConfigHelpers.NormalizeAppConfigForApplicationExe(targetFilePath, null, null);

                return true;
            }
            catch (Exception exception)
            {
                Logger.Instance.WriteExceptionToLog(exception);
            }

            return false;
        }

        /// <summary>
        /// Finds every match of the pattern in the unpacked folder and all its subfolders, and
        /// installs each one at the same relative path under the target folder. Files already
        /// recorded as installed from this package are skipped, subfolders are created as needed,
        /// and placeholder files only cause their folder to be created. A failing file sets the
        /// result to false but the loop goes on; finding no match at all is an error.
        /// </summary>
        private bool InstallFilesByWildcard(TepInstaller unpacker, string sourceFile, string fileName, string targetFolder)
        {
            Logger.Instance.WriteMessageToLog("Installing files using wildcard filename: " + fileName);

            string folderName = Path.GetDirectoryName(sourceFile);
            if (folderName == null)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - got null foldername for path: " + sourceFile);
                return false;
            }
            // Always searches all subfolders, whatever Recursive says, so the layout that
            // packaging produced is reproduced in full.
            var foundFiles = Directory.GetFiles(folderName, fileName, SearchOption.AllDirectories);
            if (!foundFiles.Any())
            {
                Logger.Instance.WriteErrorMessageToLog("Error - found no files matching wildcard in folder: " + folderName);
                return false;
            }
            bool success = true;
            foreach (var file in foundFiles)
            {
                // Removing the folder prefix leaves a relative path with a leading directory
                // separator, for example "\sub\a.dll", which is trimmed before it is combined
                // with the target.
                string fileNameInFolder = file.Replace(folderName, string.Empty);

                if (string.IsNullOrEmpty(fileNameInFolder))
                {
                    Logger.Instance.WriteErrorMessageToLog("Error - got null file name from path: " + file);
                    success = false;
                }
                else
                {
                    string relativePath = Path.Combine(targetFolder, fileNameInFolder.TrimStart('\\', Path.DirectorySeparatorChar));
                    // This is the full target path of the match; a file already recorded by
                    // InstalledFileTracker is not installed again.
                    if (unpacker.InstalledFileTracker.FileIsAlreadyInstalled(relativePath))
                    {
                        Logger.Instance.WriteMessageToLog(string.Format("Skipping re-installation of file {0} as already installed from this package.", relativePath));
                    }
                    else
                    {
                        string folderPath = Path.GetDirectoryName(relativePath);
                        // The folder is created before the placeholder test, which is how an empty
                        // folder carried by a placeholder part reappears at the target.
                        if (!CreateTargetFolderIfMissing(unpacker, folderPath))
                        {
                            success = false;
                        }
                        else
                        {
                            string fileNameToInstall = Path.GetFileName(relativePath);
                            // The placeholder itself is never copied, only its folder is created.
                            if (!string.Equals(fileNameToInstall, DummyFileName, StringComparison.CurrentCultureIgnoreCase))
                            {
                                success &= InstallFile(unpacker, file, folderPath, fileNameToInstall);
                            }
                        }
                    }
                }
            }
            Logger.Instance.WriteMessageToLog("Finished installing files using wildcard filename: " + fileName);
            return success;
        }

        /// <summary>
        /// Lists the folders below folderName, but not folderName itself, that have no subfolders
        /// and no files; Recursive decides whether only direct children are checked. An empty
        /// folder nested in another makes the outer one non-empty, so only leaf folders are listed.
        /// </summary>
        private List<string> GetEmptyDirectories(string folderName)
        {
            var allDirectories = Directory.GetDirectories(folderName, "*", Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            var emptyDirectories = new List<string>();
            foreach(var oneDirectory in allDirectories)
            {
                if (!Directory.GetDirectories(oneDirectory).Any() && !Directory.GetFiles(oneDirectory, "*", SearchOption.TopDirectoryOnly).Any())
                {
                    emptyDirectories.Add(oneDirectory);
                }
            }
            return emptyDirectories;
        }

        /// <summary>
        /// Tells whether any of files, mapped from rootFolder to targetFolder, would land on the
        /// .config file beside exeFilePath. Full paths are compared ignoring case. With exe
        /// C:\T\App.exe and a file ROOT\App.exe.config, the mapped path C:\T\App.exe.config matches
        /// and true is returned. Paths that map to empty names are logged and skipped.
        /// </summary>
        private static bool FileDefinitionContainsExeConfig(IEnumerable<string> files, string rootFolder, string targetFolder, string exeFilePath)
        {
            string exeConfigFile_FullName = new FileInfo(exeFilePath + ".config").FullName;
            foreach (var file in files)
            {
                string fileName = file.Replace(rootFolder, string.Empty);
                if (string.IsNullOrEmpty(fileName))
                {
                    Logger.Instance.WriteErrorMessageToLog("Error - got null file name from path: " + file);
                    continue;
                }
                if (string.Equals(new FileInfo(Path.Combine(targetFolder, fileName.TrimStart('\\'))).FullName, exeConfigFile_FullName, StringComparison.CurrentCultureIgnoreCase))
                {
                    Logger.Instance.WriteMessageToLog(string.Format("Skipping generation of exe.config file {0} as a version is contained in this package.", exeConfigFile_FullName));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Explains in the log why an env ini file was refused and which Product attribute lets the
        /// package carry it.
        /// </summary>
        private static void WriteProductNotConfiguredForEnvIniFilesMessagesToLog(string filePath)
        {
            Logger.Instance.WriteBlankLine();
            Logger.Instance.WriteErrorMessageToLog(string.Format("Error - Unable to package environment ini file: {0} as the Product's '{1}' attribute is set to false or is defaulting to false.",
                                                                 filePath, TepProduct.InitializeEnvironmentAttributeName));
            Logger.Instance.WriteMessageToLog(string.Format("To fix this problem add: '{0}=\"true\"' to the 'Product' attributes of the TSEP definition file.", TepProduct.InitializeEnvironmentAttributeName));
            Logger.Instance.WriteMessageToLog("This will ensure that this package will install before others in the queue, as content is only installed");
            Logger.Instance.WriteMessageToLog("to environments if the environment ini file is already installed or is contained in the package.");
            Logger.Instance.WriteBlankLine();
        }

        /// <summary>
        /// True for names that start with env_ and end in .ini, ignoring case, such as
        /// ENV_default.INI. An ArgumentException from a malformed path is logged and rethrown.
        /// Because PackageFile calls this outside its try block, the exception leaves AddToPackage.
        /// </summary>
        private static bool IsEnvIniFile(string filePath)
        {
            try
            {
                string fileName = Path.GetFileName(filePath);
                return fileName.StartsWith("env_", StringComparison.CurrentCultureIgnoreCase) && fileName.EndsWith(".ini", StringComparison.CurrentCultureIgnoreCase); 
            }
            catch (ArgumentException exception)
            {
                Logger.Instance.WriteErrorMessageToLog(string.Format("Error - Threw an exception getting the filename from file path {0} - check the definition file.", filePath));
                Logger.Instance.WriteExceptionToLog(exception);
                throw;
            }
        }

        /// <summary>
        /// Writes one file, or an empty placeholder, as a package part at location. An env ini file
        /// sets foundEnvIniFiles even when it is then refused because allowEnvIniFiles is false. An
        /// existing part counts as success and keeps its first content, so overlapping entries do
        /// not fail. Exceptions are logged and give false.
        /// </summary>
        private static bool PackageFile(Package package, string fileSource, Uri location, ref bool foundEnvIniFiles, bool allowEnvIniFiles, bool isPlaceholdeFile = false)
        {
            Logger.Instance.WriteMessageToLog("Copying source file:", fileSource);
            // The location is unescaped only for the log; the part itself uses the escaped URI.
            Logger.Instance.WriteMessageToLog("To package location:", Uri.UnescapeDataString(location.ToString()));

            if (IsEnvIniFile(fileSource))
            {
                foundEnvIniFiles = true;
                if (!allowEnvIniFiles)
                {
                    WriteProductNotConfiguredForEnvIniFilesMessagesToLog(fileSource);
                    return false;
                }
            }
            
            try
            {
                if (package.PartExists(location))
                {
                    Logger.Instance.WriteMessageToLog("Skipping write file to package as file already exists:", Uri.UnescapeDataString( location.ToString()));
                    return true;
                }

                // Every part gets the same generic content type and normal compression.
                var filePart = package.CreatePart(location, "application/octet-stream", CompressionOption.Normal);
                Stream src = null;
                if (!isPlaceholdeFile)
                {
                    src = new FileStream(fileSource, FileMode.Open, FileAccess.Read);
                }
                else // Create a zero length memory stream for a placeholder files
                {
                    src = new MemoryStream();
                }


                // The using block disposes the source stream even when the copy throws.
                using (src)
                {
                    if(filePart != null)
                    using(var dest = filePart.GetStream())
                    {
                        FileUtilities.CopyStream(src, dest);
                    }
                }

                if (filePart != null)
                {
                    package.CreateRelationship(filePart.Uri, TargetMode.Internal, "http://schemas.microsoft.com/opc/2006/06/sample/document");
                    return true;
                }
            }
            catch (Exception exception)
            {
                Logger.Instance.WriteExceptionToLog(exception);
            }
            Logger.Instance.WriteErrorMessageToLog(string.Format("Error writing file: {0} to package.", fileSource));
            return false;
        }

        /// <summary>
        /// Packages each found file at its location under parameterisedDirectory, trying all of
        /// them and returning false if any one failed. Each path is normalised in the same way as
        /// foldername so that the prefix replacement matches.
        /// </summary>
        private static bool PackageWildcardFiles(Package package, ref bool foundEnvIniFiles, bool expectEnvIniFiles,
                                                 string foldername, string[] fileList, string parameterisedDirectory)
        {
            bool success = true;
            foreach (var foundFilePath in fileList)
            {
                string file = TepObjectUtilities.NormalisePath(foundFilePath, false);
                string fileLocation = file.Replace(foldername, parameterisedDirectory);
                 // Standard files are uri escaped so need to uri escape the file we are going to add.
                success &= PackageFile(package, file, TepPath.GetLocationUri(fileLocation), ref foundEnvIniFiles, expectEnvIniFiles);
            }
            return success;
        }

    }
}
