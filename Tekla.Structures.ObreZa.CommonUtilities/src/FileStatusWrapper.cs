/*
 * Sorts a file path into one of four FileStatus values, by whether the file exists and whether it
 * can be written. Bad input is logged and thrown: null or empty, relative, or missing without a
 * .tsep ending. Otherwise it first checks the app domain's code-access grant for write access,
 * then reads read-only attributes through FileUtilities. The check is on the file itself, or on
 * its folder when the file is absent.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Permissions;

namespace Tekla.Structures.ObreZa.CommonUtilities
{
    public class FileStatusWrapper : IFileStatusWrapper
    {
        public FileStatus GetFileStatus(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                Logger.Instance.WriteMessageToLog("FilePath: not defined");
                throw new ArgumentNullException("FilePath: not defined");
            }

            if (!Path.IsPathRooted(filePath))
            {
                Logger.Instance.WriteMessageToLog("Requested TSEP Manifest needs to be an absolute path: " + filePath);
                throw new FileFormatException("Requested TSEP Manifest needs to be an absolute path: " + filePath);
            }

            // A missing file is accepted only when its name ends with ".tsep" (case-sensitive), so
            // a package that is not yet written can still be assessed; any other missing path
            // throws.
            if (!File.Exists(filePath) && !filePath.EndsWith(".tsep"))
            {
                Logger.Instance.WriteMessageToLog("Requested TSEP Manifest does not exist: " + filePath);
                throw new FileFormatException("Requested TSEP Manifest does not exist: " + filePath);
            }

            string folderPath = Path.GetDirectoryName(filePath);
            bool fileExists = File.Exists(filePath);
            // When the file is absent, the permission check targets its folder, which is where the
            // file would be created.
            string pathToCheckPermissions = fileExists ? filePath : folderPath;

            var permCheck = new PermissionSet(PermissionState.None);
            var permWrite = new FileIOPermission(FileIOPermissionAccess.Write, pathToCheckPermissions);
            permCheck.AddPermission(permWrite);
            // If the domain's grant set lacks write access to the path, the method skips the
            // attribute checks and falls through to one of the NotWritable results.
            var appHasWritePermision = permCheck.IsSubsetOf(AppDomain.CurrentDomain.PermissionSet);

            if (appHasWritePermision)
            {
                if (fileExists)
                {
                    if (!FileUtilities.FileIsWritable(filePath))
                    {
                        return FileStatus.ExistsNotWritable;
                    }

                    return FileStatus.ExistsWriteable;
                }

                // FolderIsWritable reads the attribute of the parent of the path it is given, so
                // this checks one level above the file's folder: for C:\a\b\x.tsep it inspects
                // C:\a.
                if (!FileUtilities.FolderIsWritable(folderPath))
                {
                    return FileStatus.MissingNotWritable;
                }

                return FileStatus.MissingWriteable;
            }

            if (!fileExists)
            {
                return FileStatus.MissingNotWritable;
            }

            return FileStatus.ExistsNotWritable;
        }
    }
}
