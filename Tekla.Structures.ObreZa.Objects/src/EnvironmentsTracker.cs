/*
 * Works out which supported environments have no installed folder under the data directory's
 * Environments folder, and answers whether a given folder lies inside one of them. Refresh
 * rebuilds the missing set in three steps. First the Common folder is counted as installed. Then
 * every subfolder holding an env_*.ini file is added. Finally each name in
 * TepOutputPathBindingResolver.SupportedEnvironments whose combined path matches none of those is
 * stored, lowercased, as missing. The constructor runs Refresh, so the set is ready at once.
 * RegisterAllowedPath removes entries only until the next Refresh restores them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
    /// <summary>
    /// Keeps track of installed teklai environments - provide methods to query if there are missing environments.
    /// </summary>
    public class EnvironmentsTracker : IEnvironmentsTracker
    {
        /// <summary>
        /// Holds full, lowercased paths of the form &lt;dataDir&gt;\Environments\&lt;name&gt;, with
        /// no trailing separator.
        /// </summary>
        private readonly HashSet<string> missingEnvironmentPaths = new HashSet<string>();
        private readonly string dataDir;

        public EnvironmentsTracker(string dataDir)
        {
            this.dataDir = dataDir;

            // Populating the set here means TargetFolderIsInMissingEnvironment gives real answers
            // right after construction.
            this.Refresh();
        }

        public bool TargetFolderIsInMissingEnvironment(string folderPath)
        {
            string folderInfoPath = new DirectoryInfo(folderPath).FullName + Path.DirectorySeparatorChar;

            // The trailing separator on both sides makes the match work on whole folders. With a
            // missing path ...\env\a, the folder ...\Env\A\sub becomes ...\env\a\sub\ and matches,
            // and ...\Env\A itself matches, but ...\Env\AB does not. A relative folderPath is
            // first resolved against the current directory.
            return missingEnvironmentPaths.Any(missingEnvPath => folderInfoPath.StartsWith(missingEnvPath + Path.DirectorySeparatorChar, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// The missing set is built anew from the folders on disk, so paths removed through
        /// RegisterAllowedPath come back while their environment is still not installed.
        /// </summary>
        public void Refresh()
        {
            this.missingEnvironmentPaths.Clear();
            List<string> installedEnvironmentPaths = new List<string>();

            // All three steps build on this absolute path, so a relative dataDir is resolved
            // against the current directory at each Refresh.
            string environmentsDir = new DirectoryInfo(Path.Combine(this.dataDir, "Environments")).FullName;

            // Common is added before the scan, so it is never reported missing, even if its folder
            // has no env_*.ini file or does not exist.
            AddCommonEnvironmentToInstalledList(environmentsDir, installedEnvironmentPaths);

            FindTsEnvironmentsInDataDir(environmentsDir, installedEnvironmentPaths);

            CreateListOfMissingEnvironmentPaths(environmentsDir, installedEnvironmentPaths);
        }

        /// <summary>
        /// Removes a path from the list of missing environment paths, so that it is allowed.
        /// </summary>
        public bool RegisterAllowedPath(string path)
        {
            // A whitespace-only path also raises ArgumentNullException.
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("EnvironmentsTracker", "RegisterAllowedPath", "path", true));
            }
            bool pathRemoved = false;

            // The argument is lowercased but not otherwise normalized, so only a path written
            // exactly as stored (full path, same separators, no trailing separator) is removed.
            // The result is true only when such an entry existed.
            while (this.missingEnvironmentPaths.Contains(path.ToLower()))
            {
                pathRemoved = this.missingEnvironmentPaths.Remove(path.ToLower());
            }

            return pathRemoved;
        }

        private static void AddCommonEnvironmentToInstalledList(string environmentsDir, ICollection<string> installedEnvironmentPaths)
        {
            string teklaCommonEnvPath = new DirectoryInfo(Path.Combine(environmentsDir, "Common")).FullName.ToLower();
            installedEnvironmentPaths.Add(teklaCommonEnvPath);
        }

        private static void FindTsEnvironmentsInDataDir(string environmentsDir, ICollection<string> installedEnvironmentPaths)
        {
            // With no Environments folder, only Common counts as installed, so every supported
            // environment other than Common ends up missing.
            if (!Directory.Exists(environmentsDir))
            {
                return;
            }

            foreach (var environmentDir in Directory.GetDirectories(environmentsDir))
            {
                // A folder counts as installed only when it directly holds at least one env_*.ini
                // file; subfolders are not searched.
                if (Directory.GetFiles(environmentDir, "env_*.ini").Any() && !installedEnvironmentPaths.Contains(environmentDir.ToLower()))
                {
                    installedEnvironmentPaths.Add(environmentDir.ToLower());
                }
            }
        }

        private void CreateListOfMissingEnvironmentPaths(string environmentsDir, IEnumerable<string> installedEnvironmentPaths)
        {
            foreach (string defaultEnvironment in TepOutputPathBindingResolver.SupportedEnvironments)
            {
                string pathToFind = Path.Combine(environmentsDir, defaultEnvironment);
                // pathToFind keeps its original case while the installed entries are lowercased,
                // so the comparison has to ignore case.
                if (installedEnvironmentPaths.All(installedEnvironmentPath => !string.Equals(pathToFind, installedEnvironmentPath, StringComparison.CurrentCultureIgnoreCase)))
                {
                    this.missingEnvironmentPaths.Add(pathToFind.ToLower());
                }
            }
        }
    }
}
