/*
 * Static file and folder helpers: creating, cleaning and deleting folders; copying, backing up and
 * restoring files together with their access rules; testing readability and writability; hashing;
 * stream copying; and pruning empty package folders under the to-be-installed area. Most of them
 * log through Logger.Instance and report failure as false. A few throw instead: the argument
 * checks in CreateDirectory, CopyStream and
 * DeletePackageFolderTreeIfEmptyChildOfToBeInstalledFolder, and GetCheckSum and
 * CreateFolderAndSetUserPermissions, which catch nothing. New folders are made through
 * CreateFolderAndSetUserPermissions. CreateCleanFolder combines DeleteFilesAndFoldersRecursively
 * with CreateDirectory, and CopyFile relies on CreateDirectory for a missing target folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Principal;
using System.Text;
using System.Xml;

namespace Tekla.Structures.ObreZa.CommonUtilities
{
    public static class FileUtilities
    {
        /// <summary>
        /// ExtensionsFolderName and ToBeInstalledFolderName make up the path fragment that
        /// PackageSavedInChildOfToBeInstalledFolder searches for.
        /// </summary>
        public const string ExtensionsFolderName = "Extensions";
        public const string ToBeInstalledFolderName = "To be installed";
        public const string InstalledFolderName = "Installed";
        public const string CancelledInstallationsFolderName = "Cancelled installations";
        public const string InvalidPackagesFolderName = "Invalid installations";

        /// <summary>
        /// Removes any existing tree and recreates the folder empty. If the removal fails or throws
        /// it returns false without creating anything, so a true result never leaves old contents
        /// in place.
        /// </summary>
        public static bool CreateCleanFolder(string folder)
        {
            if (Directory.Exists(folder))
            {
                Logger.Instance.WriteMessageToLog("Trying to clean and delete existing folder:", folder);
                try
                {
                    if (!DeleteFilesAndFoldersRecursively(folder))
                    {
                        Logger.Instance.WriteErrorMessageToLog("Error when deleting existing folder:", folder);
                        return false;
                    }

                    Logger.Instance.WriteMessageToLog("Successfully deleted existing folder.");
                    Logger.Instance.WriteBlankLine();
                }
                catch (System.Exception exception)
                {
                    Logger.Instance.WriteErrorMessageToLog("Error - Exception occured when trying to delete existing folder:", folder);
                    Logger.Instance.WriteExceptionToLog(exception);
                    return false;
                }
            }

            // Reached both when nothing existed and after a successful removal; the result is
            // CreateDirectory's.
            return CreateDirectory(folder);
        }

        /// <summary>
        /// Throws FileFormatException on a null or empty name. Otherwise it returns true exactly
        /// when the folder exists at the end, whether it was already there or has just been
        /// created.
        /// </summary>
        public static bool CreateDirectory(string folderName)
        {
            if (string.IsNullOrEmpty(folderName))
            {
                throw new FileFormatException("Directory '" + folderName + "' is not defined... Cannot create folder");
            }

            Logger.Instance.WriteMessageToLog("Trying to create new folder: '" + folderName + "'");

            if (Directory.Exists(folderName))
            {
                Logger.Instance.WriteMessageToLog("Folder already exists.");
                return true;
            }

            try
            {
                FileUtilities.CreateFolderAndSetUserPermissions(folderName);
            }
            catch (UnauthorizedAccessException)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - Unable to create new folder due to not having required permissions.");
                return false;
            }
            catch (System.Exception otherException)
            {
                Logger.Instance.WriteErrorMessageToLog("Parsing Folder '" + folderName + "' .... See Error Details");
                Logger.Instance.WriteErrorMessageToLog("Error - Unable to create new folder - see details below:");
                Logger.Instance.WriteExceptionToLog(otherException);
            }

            if (Directory.Exists(folderName))
            {
                Logger.Instance.WriteMessageToLog("Successfully created new folder.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// An absent file is treated as already deleted and gives true. The read-only flag is
        /// cleared first because File.Delete refuses read-only files.
        /// </summary>
        public static bool DeleteFile(string filePath)
        {
            Logger.Instance.WriteMessageToLog("Trying to delete file:", filePath);
            if (!File.Exists(filePath))
            {
                Logger.Instance.WriteMessageToLog("File did not exist.");
                return true;
            }

            var fileInfo = new FileInfo(filePath);
            if (fileInfo.IsReadOnly)
            {
                fileInfo.IsReadOnly = false;
            }

            try
            {
                File.Delete(filePath);
            }
            catch (System.Exception exception)
            {
                Logger.Instance.WriteExceptionToLog(exception);
                return false;
            }

            // Confirms the file is really gone after the call, since the result must reflect the
            // disk.
            if (File.Exists(filePath))
            {
                Logger.Instance.WriteErrorMessageToLog("Error - Unable to delete file:", filePath);
                return false;
            }

            Logger.Instance.WriteMessageToLog("Deleted file:", filePath);
            return true;
        }

        /// <summary>
        /// Copies with overwrite, creating the target folder when it is missing. When accessControl
        /// is not null, that FileSecurity is applied to the copy. Any exception is logged and gives
        /// false.
        /// </summary>
        public static bool CopyFile(string sourceFilePath, string targetFilePath, FileSecurity accessControl)
        {
            Logger.Instance.WriteMessageToLog("Trying to copy source file:", sourceFilePath);
            Logger.Instance.WriteMessageToLog("To target file:", targetFilePath);

            // The checks short-circuit and each one logs its own message, so only the first
            // failing check is reported.
            if (FilePathNotNullOrEmpty(sourceFilePath, "Source file path not defined.") &&
                FileExists(sourceFilePath, "Source file does not exist.") &&
                FilePathNotNullOrEmpty(targetFilePath, "Target file path not defined."))
            {
                try
                {
                    string targetFolder = Path.GetDirectoryName(targetFilePath);
                    // GetDirectoryName gives empty for a bare file name such as "x.dll" and null
                    // for a root, and both are rejected here.
                    if (string.IsNullOrEmpty(targetFolder))
                    {
                        Logger.Instance.WriteErrorMessageToLog("Error with target folder for file:", targetFilePath);
                        return false;
                    }

                    if (!Directory.Exists(targetFolder) && !FileUtilities.CreateDirectory(targetFolder))
                    {
                        return false;
                    }
                    
                    // Overwrite is on, so an existing target is replaced; the access rules are
                    // applied only after the copy exists.
                    File.Copy(sourceFilePath, targetFilePath, true);

                    if (accessControl != null)
                    {
                        var newFile = new FileInfo(targetFilePath);
                        newFile.SetAccessControl(accessControl);
                    }
                }
                catch (System.Exception exception)
                {
                    Logger.Instance.WriteExceptionToLog(exception);
                    return false;
                }

                Logger.Instance.WriteMessageToLog("Copied successfully.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies a backup over the target and gives the copy the backup's own ACL, so the restored
        /// file carries the rules the backup had.
        /// </summary>
        public static bool RestoreFile(string sourceFilePath, string targetFilePath)
        {
            Logger.Instance.WriteMessageToLog("Restoring file:", sourceFilePath);
            Logger.Instance.WriteMessageToLog("As:", targetFilePath);

            if (FileExists(sourceFilePath, "Source file does not exist."))
            {
                FileInfo sourceFile = new FileInfo(sourceFilePath);
                FileSecurity originalFileSecurity = sourceFile.GetAccessControl();

                return CopyFile(sourceFilePath, targetFilePath, originalFileSecurity);
            }

            return false;
        }

        /// <summary>
        /// A plain overwrite copy to a path the caller chooses, true only if the copy exists
        /// afterwards. Unlike TryBackupTargetFile, it does not look for a free name and sets no
        /// attributes or access rules.
        /// </summary>
        public static bool BackupTargetFileForRollback(string targetFilePath, string backupFilePath)
        {
            try
            {
                Logger.Instance.WriteMessageToLog("Create roll back copy of existing file:", targetFilePath);
                Logger.Instance.WriteMessageToLog("As:", backupFilePath);

                File.Copy(targetFilePath, backupFilePath, true);
                return File.Exists(backupFilePath);
            }
            catch (System.Exception exception)
            {
                Logger.Instance.WriteExceptionToLog(exception);
            }

            return false;
        }

        public static bool TryBackupTargetFile(string targetFilePath, FileSecurity accessControl, bool wasReadOnly, out string backupFilePath)
        {
            Logger.Instance.WriteMessageToLog("Setup requests backup of existing file:", targetFilePath);

            // Takes the first unused name: x.dll.bak, then x.dll.bak0, x.dll.bak1 and so on. If
            // .bak and .bak0 already exist, i goes 0→1 and the backup becomes x.dll.bak1.
            backupFilePath = targetFilePath + ".bak";
            int i = 0;
            while (File.Exists(backupFilePath))
            {
                backupFilePath = targetFilePath + ".bak" + i++;
            }
            
            try
            {
                Logger.Instance.WriteMessageToLog("Saving as:", backupFilePath);

                File.Copy(targetFilePath, backupFilePath, true);
                if (File.Exists(backupFilePath))
                {
                    // The read-only flag comes from the caller's wasReadOnly, not from the copied
                    // source. It is set before the supplied access rules are applied.
                    var backupFile = new FileInfo(backupFilePath)
                    {
                        IsReadOnly = wasReadOnly
                    };

                    if (accessControl != null)
                    {
                        backupFile.SetAccessControl(accessControl);
                    }

                    return true;
                }
            }
            catch (System.Exception exception)
            {
                Logger.Instance.WriteExceptionToLog(exception);
            }

            return false;
        }

        /// <summary>
        /// The same four-way result as FileStatusWrapper.GetFileStatus, but for a folder path, and
        /// the argument is not checked first.
        /// </summary>
        public static FileStatus GetFolderStatus(string folderPath)
        {
            bool folderExists = Directory.Exists(folderPath);

            var permCheck = new PermissionSet(PermissionState.None);
            var permWrite = new FileIOPermission(FileIOPermissionAccess.Write, folderPath);
            permCheck.AddPermission(permWrite);
            var appHasWritePermision = permCheck.IsSubsetOf(AppDomain.CurrentDomain.PermissionSet);

            if (appHasWritePermision)
            {
                if (folderExists)
                {
                    // FolderIsWritable checks the parent's read-only attribute, so C:\a\b is
                    // judged by C:\a in both the exists and the missing branch.
                    if (!FileUtilities.FolderIsWritable(folderPath))
                    {
                        return FileStatus.ExistsNotWritable;
                    }

                    return FileStatus.ExistsWriteable;
                }

                if (!FileUtilities.FolderIsWritable(folderPath))
                {
                    return FileStatus.MissingNotWritable;
                }

                return FileStatus.MissingWriteable;
            }

            if (!folderExists)
            {
                return FileStatus.MissingNotWritable;
            }

            return FileStatus.ExistsNotWritable;
        }

        /// <summary>
        /// Logs a missing file, then hands the actual test to FileIsReadable.
        /// </summary>
        public static bool FileExistsAndIsReadable(string filePath)
        {
            if (!File.Exists(filePath))
            {
                Logger.Instance.WriteErrorMessageToLog("Error cannot find file:", filePath);
                return false;
            }

            return FileIsReadable(filePath);
        }

        /// <summary>
        /// Proves readability by opening the file for read and closing it at once. Any failure,
        /// such as a missing, locked or denied file, is logged and gives false.
        /// </summary>
        public static bool FileIsReadable(string filePath)
        {
            try
            {
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    return true;
                }
            }
            catch (System.Exception exception)
            {
                Logger.Instance.WriteErrorMessageToLog("Error when trying to read file:", filePath);
                Logger.Instance.WriteExceptionToLog(exception);
            }

            return false;
        }

        /// <summary>
        /// Like FileIsReadable but asks for read and write access, so a read-only file or one held
        /// open in a conflicting mode also gives false.
        /// </summary>
        public static bool FileIsReadWriteable(string filePath)
        {
            try
            {
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite))
                {
                    return true;
                }
            }
            catch (System.Exception exception)
            {
                Logger.Instance.WriteErrorMessageToLog($"Error when trying to open file: {filePath} in read/write mode.");
                Logger.Instance.WriteExceptionToLog(exception);
            }

            return false;
        }

        /// <summary>
        /// Returns the inner text of the first node matching the XPath key under xmlNode. It
        /// returns an empty string when xmlNode is null, nothing matches, or the selection throws,
        /// for example on an invalid expression.
        /// </summary>
        public static string GetStringFromXml(string key, XmlNode xmlNode)
        {
            string value = string.Empty;

            try
            {
                if (xmlNode == null)
                {
                    Logger.Instance.WriteErrorMessageToLog($"Error - In FileUtilities.GetStringFromXml tried to read key: {key} from an empty xml node.");
                    return string.Empty;
                }

                XmlNode node = xmlNode.SelectSingleNode(key);
                if (node != null)
                {
                    value = node.InnerText;
                }
            }
            catch (System.Exception exception)
            {
                Logger.Instance.WriteExceptionToLog(exception);
                value = string.Empty;
            }

            return value;
        }

        /// <summary>
        /// Returns the MD5 of the file's bytes as 32 upper-case hex characters, two per byte (byte
        /// 0x0A becomes "0A"). Nothing is caught, so a missing or locked file throws to the caller.
        /// </summary>
        public static string GetCheckSum(string filePath)
        {
            using (var md5 = MD5.Create())
            {
#pragma warning disable S3966 // Objects should not be disposed more than once
                using (var stream = File.OpenRead(filePath))
#pragma warning restore S3966 // Objects should not be disposed more than once
                {
                    byte[] hash = md5.ComputeHash(stream);
                    var builder = new StringBuilder();

                    foreach (byte b in hash)
                    {
                        builder.Append(b.ToString("X2"));
                    }

                    return builder.ToString();
                }
            }
        }

        /// <summary>
        /// Copies from the current positions until Read returns 0. Neither stream is rewound,
        /// flushed or disposed, so that is left to the caller.
        /// </summary>
        public static void CopyStream(Stream source, Stream target)
        {
            if ((source == null) || (target == null))
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParametersErrorMessage(nameof(FileUtilities), nameof(CopyStream), new[] { "source", "target" }));
            }

            var readBuffer = new byte[4096];
            int bytesRead = source.Read(readBuffer, 0, 4096);
            while (bytesRead > 0)
            {
                // Writes only bytesRead bytes, because a read may return fewer than 4096.
                target.Write(readBuffer, 0, bytesRead);
                bytesRead = source.Read(readBuffer, 0, 4096);
            }
        }

        /// <summary>
        /// Deletes every file first through DeleteFile, which clears read-only flags that would
        /// make the recursive Directory.Delete throw, and then removes the tree. The result is
        /// simply whether the folder is gone, so a folder that never existed gives true.
        /// </summary>
        public static bool DeleteFilesAndFoldersRecursively(string folder)
        {
            try
            {
                if (Directory.Exists(folder))
                {
                    foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                    {
                        FileUtilities.DeleteFile(file);
                    }

                    // DeleteFile's results are ignored here; a file that survived makes this call
                    // throw, which is caught below and gives false.
                    Directory.Delete(folder, true);
                }
            }
            catch (System.Exception exception)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - exception thrown deleting files and folders from: " + folder);
                Logger.Instance.WriteExceptionToLog(exception);
                return false;
            }

            return !Directory.Exists(folder);
        }

        /// <summary>
        /// Builds an allow rule giving authenticated users full control, inherited by subfolders
        /// and files. A new folder is created with that rule, while an existing folder has it added
        /// to its current ACL. Exceptions propagate, and CreateDirectory is the caller that handles
        /// them.
        /// </summary>
        public static void CreateFolderAndSetUserPermissions(string folder)
        {
            var directoryInfo = new DirectoryInfo(folder);
            var usersRule = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow);

            if (!directoryInfo.Exists)
            {
                var directorySecurity = new DirectorySecurity();
                directorySecurity.AddAccessRule(usersRule);
                directoryInfo.Create(directorySecurity);
            }
            else
            {
                var directorySecurity = directoryInfo.GetAccessControl();
                directorySecurity.AddAccessRule(usersRule);
                directoryInfo.SetAccessControl(directorySecurity);
            }
        }

        /// <summary>
        /// Clears the read-only flag and adds a full-control allow rule for authenticated users to
        /// the file's ACL. Because the attribute change is inside the try, its failure is caught
        /// too.
        /// </summary>
        public static bool GiveUsersFullControlOfFile(string targetFilePath)
        {
            try
            {
                var file = new FileInfo(targetFilePath) { IsReadOnly = false };
                FileSecurity targetFileSecurity = file.GetAccessControl();
                var usersRule = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                    FileSystemRights.FullControl, AccessControlType.Allow);
                targetFileSecurity.AddAccessRule(usersRule);
                file.SetAccessControl(targetFileSecurity);
                return true;
            }
            catch (PlatformNotSupportedException)
            {
                // The platform has no file access rules to grant, as under Mono.
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - Unable to create new file access rule giving all users full control due to not having the required permissions.");
                return false;
            }
            catch (System.Exception otherException)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - Unable to apply new file access rule - giving all users full control see exception details below:");
                Logger.Instance.WriteExceptionToLog(otherException);
            }

            return false;
        }

        /// <summary>
        /// Climbs from the package file's folder and deletes each folder that has no files anywhere
        /// beneath it. It stops at the first folder that still holds files, at
        /// toBeInstalledFolderPath itself, which is never deleted, or at the first deletion that
        /// fails. Empty or blank arguments throw, while later exceptions are only logged.
        /// </summary>
        public static void DeletePackageFolderTreeIfEmptyChildOfToBeInstalledFolder(string packageFilePath, string toBeInstalledFolderPath)
        {
            if (string.IsNullOrWhiteSpace(packageFilePath))
            {
                throw new ArgumentException($"In DeletePackageFolderIfEmptyChildOfToBeInstalledFolder() {nameof(packageFilePath)} is null or empty");
            }

            if (string.IsNullOrWhiteSpace(toBeInstalledFolderPath))
            {
                throw new ArgumentException($"In DeletePackageFolderIfEmptyChildOfToBeInstalledFolder() {nameof(toBeInstalledFolderPath)} is null or empty");
            }

            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(toBeInstalledFolderPath);
                // Both guards must pass: the package must lie under the given folder and inside a
                // subfolder of an Extensions\To be installed folder. Otherwise nothing is deleted.
                if (!packageFilePath.StartsWith(dirInfo.FullName, StringComparison.InvariantCultureIgnoreCase) || 
                    !PackageSavedInChildOfToBeInstalledFolder(packageFilePath))
                {
                    return;
                }
                
                bool finished = false;
                // For ...\To be installed\Pkg\v1\p.tsep the walk tries v1, then Pkg, and stops on
                // reaching ...\To be installed.
                var parentDir = new DirectoryInfo(Path.GetDirectoryName(packageFilePath));
                while (!finished && !string.Equals(dirInfo.FullName, parentDir.FullName, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!FileUtilities.DirectoryContainsNoFilesRecursively(parentDir.FullName))
                    {
                        finished = true;
                    }
                    else
                    {
                        try
                        {
                            // The delete is not recursive, so a folder that still holds empty
                            // subfolders of its own throws here. That case ends the walk with the
                            // error below.
                            Directory.Delete(parentDir.FullName);
                        }
                        catch (System.Exception exception)
                        {
                            Logger.Instance.WriteExceptionToLog(exception);
                        }

                        if (Directory.Exists(parentDir.FullName))
                        {
                            Logger.Instance.WriteErrorMessageToLog("Error - Tried but was unable to delete empty folder: " + parentDir);
                            return;
                        }

                        Logger.Instance.WriteMessageToLog("Deleted empty folder: " + parentDir);
                        // Moves up one level; the loop condition stops the walk before the
                        // to-be-installed folder itself.
                        parentDir = parentDir.Parent;
                    }
                }
            }
            catch (System.Exception exception)
            {
                Logger.Instance.WriteExceptionToLog(exception);
            }
        }

        /// <summary>
        /// Lower-cases the package's folder and looks for the fragment \extensions\to be
        /// installed\, which has separators on both sides. Because GetDirectoryName leaves no
        /// trailing separator, ...\Extensions\To be installed\Pkg\a.tsep gives true, while
        /// ...\Extensions\To be installed\a.tsep fails the Contains test and gives false.
        /// </summary>
        internal static bool PackageSavedInChildOfToBeInstalledFolder(string packageFilePath)
        {
            try
            {
                string toBeInstalledFolder =
                    Path.DirectorySeparatorChar + ExtensionsFolderName + Path.DirectorySeparatorChar +
                    ToBeInstalledFolderName + Path.DirectorySeparatorChar;

                string toBeInstalledFolderLower = toBeInstalledFolder.ToLowerInvariant();
                string packageFolderLower = Path.GetDirectoryName(packageFilePath).ToLowerInvariant();
                
                return packageFolderLower.Contains(toBeInstalledFolderLower) && !packageFolderLower.EndsWith(toBeInstalledFolderLower);
            }
            catch (System.Exception exception)
            {
                Logger.Instance.WriteErrorMessageToLog($"Error - exception thrown when checking if file {packageFilePath} is in the to be installed folder");
                Logger.Instance.WriteExceptionToLog(exception);
                // On an exception it answers true, so the caller goes on to its other checks.
                return true;
            }
        }

        /// <summary>
        /// Judges writability by the read-only attribute alone; ACLs and open handles are not
        /// considered.
        /// </summary>
        internal static bool FileIsWritable(string filePath)
        {
            var file = new FileInfo(filePath);
            return !file.Attributes.HasFlag(FileAttributes.ReadOnly);
        }

        /// <summary>
        /// Reads the read-only attribute of folderPath's parent, not of folderPath itself: C:\a\b
        /// checks C:\a. A path with no parent, such as a drive root, gives false.
        /// </summary>
        internal static bool FolderIsWritable(string folderPath)
        {
            string containingFolder = Path.GetDirectoryName(folderPath);
            if (string.IsNullOrEmpty(containingFolder))
            {
                return false;
            }

            var directoryInfo = new DirectoryInfo(containingFolder);
            return !directoryInfo.Attributes.HasFlag(FileAttributes.ReadOnly);
        }

        /// <summary>
        /// An enumeration failure, such as an unreadable subfolder, counts as not empty, so the
        /// pruning loop stops instead of deleting.
        /// </summary>
        private static bool DirectoryContainsNoFilesRecursively(string path)
        {
            try
            {
                return !Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories).Any();
            }
            catch (System.Exception exception)
            {
                Logger.Instance.WriteErrorMessageToLog($"Error - exception thrown when checking if directory {path} is empty: ");
                Logger.Instance.WriteExceptionToLog(exception);
                return false;
            }
        }

        /// <summary>
        /// This helper and FilePathNotNullOrEmpty log the caller's message and return false on
        /// failure, which lets CopyFile and RestoreFile chain them with &amp;&amp;.
        /// </summary>
        private static bool FileExists(string path, string errorMessage)
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                return true;
            }

            Logger.Instance.WriteMessageToLog(errorMessage);
            return false;
        }

        private static bool FilePathNotNullOrEmpty(string path, string errorMessage)
        {
            if (string.IsNullOrEmpty(path))
            {
                Logger.Instance.WriteMessageToLog(errorMessage);
                return false;
            }

            return true;
        }
    }
}
