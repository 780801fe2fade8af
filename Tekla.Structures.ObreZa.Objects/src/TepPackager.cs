/*
 * Builds a TEP installation package, an Open Packaging Conventions file, from an XML installation
 * definition. ReadDefinitionFromXmlFile must run first: it loads the TepInstallationDefinition and
 * remembers the XML path, and both are shared state used by TryGetPackageFromCurrentDefinition.
 * That method resolves the output path, validates the product, and opens a new package. It then
 * adds the manifest, the icon and the listed files in that order, stopping at the first failed
 * step. When a build fails after the package was opened, the partly written file is deleted.
 * ChangeProductVersionInManifest rewrites the Version attribute of the manifest copy when a
 * version override is given.
 */
namespace Tekla.Structures.ObreZa.Objects
{
    using System;
    using System.IO;
    using System.IO.Packaging;
    using System.Linq;
    using System.Xml;

    using CommonUtilities;

    /// <summary>
    /// TepPackager is used to read and write a TEP file in xml format. 
    /// </summary>
    public class TepPackager
    {
        private const string DotConfigSuffix = ".config";
        /// <summary>
        /// Set on every read even when the file is missing. AddManifestToPackage later copies this
        /// file's raw XML into the package, so the manifest always reflects the file as it is on
        /// disk at build time.
        /// </summary>
        private string tepDefinitionXmlFilePath;

        /// <summary>
        /// Gets the installation definition
        /// </summary>
        public TepInstallationDefinition InstallationDefinition { get; private set; }

        /// <summary>
        /// Read an xml file as a installation definition
        /// </summary>
        /// <param name="filePath">file path</param>
        /// <returns>true, if success, otherwise false</returns>
        public bool ReadDefinitionFromXmlFile(string filePath)
        {
            this.tepDefinitionXmlFilePath = filePath;
            // A missing file leaves no definition, so one from an earlier read is not kept.
            this.InstallationDefinition = null;
            if (File.Exists(filePath))
            {
                Logger.Instance.WriteMessageToLog("Reading installation definition from:", filePath);
                // The definition is built against the fixed validation target version and data
                // directory from TepObjectConstants.
                this.InstallationDefinition = new TepInstallationDefinition(filePath, new TeklaVersion(TepObjectConstants.ValidationTargetVersion), TepObjectConstants.ValidationTargetVersionDataDir);
            }

            // Returns false both when the file is missing and when the loaded definition is not
            // valid for installing. In the second case InstallationDefinition still holds that
            // definition.
            if (this.InstallationDefinition != null && this.InstallationDefinition.IsValidForInstalling)
            {
                Logger.Instance.WriteMessageToLog("Created a valid installation definition from:", filePath);
                return true;
            }
            else
            {
                Logger.Instance.WriteErrorMessageToLog("Error - Unable to create a valid installation definition from:", filePath);
                return false;
            }
        }
        /// <summary>
        /// Try to create a new installation package. 
        /// </summary>
        /// <param name="filePath">filePath</param>
        /// <param name="newProductVersion">new product version</param>
        /// <param name="appendProductVersionToName">appendVersionToName</param>
        /// <param name="warnOnlyOnNoType">only warn if there is no product type defined</param>
        /// <param name="fileStatusWrapper">fileStatusWrapper</param>
        /// <param name="packageFilePath">packageFilePath</param>
        /// <returns>true, if success, otherwise false</returns>
        public bool TryGetPackageFromCurrentDefinition(string filePath, Version newProductVersion, bool appendProductVersionToName, bool warnOnlyOnNoType, IFileStatusWrapper fileStatusWrapper, out string packageFilePath)
        {
            // Only this argument is checked for null. A null or empty filePath instead means the
            // output path is derived from the definition.
            if (fileStatusWrapper == null)
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage(
                    "TepPackager", "TryGetPackageFromCurrentDefinition", "fileStatusWrapper", false));
            }

            // The out value is set before any early return, so even on failure it holds the
            // best-known path.
            packageFilePath = filePath;
            if (InstallationDefinition == null)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - No installation definition loaded.");
                return false;
            }

            // The override is applied to the loaded definition itself, so it persists for later
            // calls on this packager.
            if (newProductVersion != null)
            {
                this.InstallationDefinition.OverrideProductVersion(newProductVersion);
            }

            // Without an explicit path the definition supplies one. With an explicit path the
            // version is appended only when asked, using the override if given, otherwise the
            // product's own version.
            if (string.IsNullOrEmpty(packageFilePath))
            {
                packageFilePath = this.InstallationDefinition.GetOutputFilePath(appendProductVersionToName);
            }
            else if (appendProductVersionToName)
            {
                packageFilePath = TepObjectUtilities.AppendProductVersionToFileName(
                    packageFilePath, 
                    newProductVersion ?? this.InstallationDefinition.Product.ProductVersion);
            }

            if (string.IsNullOrEmpty(packageFilePath))
            {
                return false;
            }

            // An existing package is removed before the product is validated, so a later
            // validation failure still leaves no old package at that path.
            if (File.Exists(packageFilePath))
            {
                if (!FileUtilities.DeleteFile(packageFilePath))
                {
                    Logger.Instance.WriteErrorMessageToLog("Error - unable to remove an existing copy of the package file: " + packageFilePath);
                    return false;
                }
            }

            // validate type
            if (!InstallationDefinition.Product.ValidateType(warnOnlyOnNoType))
            {
                return false;
            }

            // Type and extension-version checks log their own errors, so these returns add no
            // message.
            if (!this.InstallationDefinition.Product.ValidateExtensionVersion())
            {
                return false;
            }

            Logger.Instance.WriteMessageToLog("Attempting to create installation package file:", packageFilePath);

            try
            {
                // A relative path is reported by throwing, so it goes through the catch block
                // below and the file cleanup at the end of the method.
                if (!Path.IsPathRooted(packageFilePath))
                {
                    Logger.Instance.WriteMessageToLog(packageFilePath + " should be a absolute path. Example c:\\out\\" + packageFilePath);
                    throw new FileFormatException(packageFilePath + " should be a absolute path. Example c:\\out\\" + packageFilePath);
                }

                string directory = Path.GetDirectoryName(packageFilePath);
                // Missing parent folders are created so the package can be opened in a new
                // location.
                if (directory != null && !Directory.Exists(directory))
                {
                    FileUtilities.CreateDirectory(directory);
                }

                // Any status not named in either branch falls through to the cleanup and returns
                // false.
                var filestatus = fileStatusWrapper.GetFileStatus(packageFilePath);
                // A writable status (missing or existing) lets the build go ahead, while a not
                // writable status fails at once without deleting anything.
                if (filestatus == FileStatus.MissingWriteable || filestatus == FileStatus.ExistsWriteable)
                {
                    bool wasSuccessful;
                    // FileMode.Create always starts an empty package. The using block closes the
                    // package before the result is acted on, so the file is complete, or closed
                    // for deletion, at that point.
                    using (var package = Package.Open(packageFilePath, FileMode.Create, FileAccess.ReadWrite))
                    {
                        // The && chain stops at the first failed step, so for example a missing
                        // icon means the files are never added.
                        wasSuccessful = AddManifestToPackage(package, newProductVersion) &&
                                        AddIconToPackage(package) &&
                                        AddTepFilesToPackage(package);
                    }

                    if (wasSuccessful)
                    {
                        Logger.Instance.WriteMessageToLog("Successfully created installation package file:", packageFilePath);
                        Logger.Instance.FlushLog();
                        return true;
                    }
                    else
                    {
                        Logger.Instance.WriteErrorMessageToLog("Error - failed to create installation package file:", packageFilePath);
                    }
                }
                else if (filestatus == FileStatus.ExistsNotWritable || filestatus == FileStatus.MissingNotWritable)
                {
                    // Returns here without the cleanup below, so no file is touched when the
                    // location is not writable.
                    Logger.Instance.WriteErrorMessageToLog(string.Format("Error - unable to create installation package file {0}, file status is {1}", packageFilePath, filestatus));
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from opening or writing the package are only logged, and execution
                // continues to the cleanup so a partial package file is not left behind.
                Logger.Instance.WriteErrorMessageToLog("Error - Exception thrown when creating installation package.");
                Logger.Instance.WriteExceptionToLog(ex);
            }

            if (File.Exists(packageFilePath))
            {
                FileUtilities.DeleteFile(packageFilePath);
            }

            return false;
        }

        /// <summary>
        /// Overrides the product version in a package definition (manifest) xml
        /// </summary>
        /// <param name="fileStream">stream to a existing tep</param>
        /// <param name="newProductVersion">new product version</param>
        /// <returns>tep manifest xml</returns>
        internal static Stream ChangeProductVersionInManifest(Stream fileStream, Version newProductVersion)
        {
            // Loads the manifest, sets the single Product element's Version attribute to the
            // override, and returns the XML in a new MemoryStream positioned at the start. Returns
            // null when the TEP root is missing, when there is not exactly one Product element, or
            // when its Version attribute is missing or does not parse.
            var document = new XmlDocument();
            // With no resolver, external references in the XML are not fetched while loading.
            document.XmlResolver = null;
            document.Load(fileStream);

            Logger.Instance.WriteMessageToLog("Trying to override the product version in the package definition file with: " + newProductVersion);

            XmlNode root = document.SelectSingleNode(TepObjectConstants.TepNodeLabelInXmlFile);
            if (root == null)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - invalid TEP node in the xml file.");
                return null;
            }

            XmlNodeList productNodeList = root.SelectNodes("Product");

            // Exactly one Product element is required, because the version to replace would be
            // ambiguous with several.
            if (productNodeList == null || productNodeList.Count != 1 || productNodeList[0] == null || productNodeList[0].Attributes == null)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - invalid, missing or more than one product block in the xml file.");
                return null;
            }

            XmlAttribute oldVersionAttribute = productNodeList[0].Attributes["Version"];
            if (oldVersionAttribute == null || !Version.TryParse(oldVersionAttribute.Value, out Version existingVersion))
            {
                Logger.Instance.WriteErrorMessageToLog(oldVersionAttribute == null ?
                    "Error - invalid, unable to get the original Version from the xml file." :
                    "Error - invalid, unable to parse the Version from the xml file string: " + oldVersionAttribute.Value);
                return null;
            }

            // A lower override is still applied, with only a warning. For example, an existing
            // 2.1.0 with an override of 2.0 logs the warning and writes "2.0".
            if (newProductVersion < existingVersion)
            {
                Logger.Instance.WriteMessageToLog("Warning - the package version in the in the package definition file is higher than the requested override.");
            }

            // Version.ToString writes only the parts the version was created with, so Version(2,
            // 0) becomes "2.0".
            oldVersionAttribute.Value = newProductVersion.ToString();

            MemoryStream modifedManifestDocumentStream = new MemoryStream();
            document.Save(modifedManifestDocumentStream);
            // The stream is rewound so the copy into the package part starts at the first byte
            // rather than at the end left by Save.
            modifedManifestDocumentStream.Position = 0;

            Logger.Instance.WriteMessageToLog("Successfully overriden the product version in the package definition file.");
            return modifedManifestDocumentStream;
        }

        private static void WriteEnvIniMissingErrorMessageToLog()
        {
            Logger.Instance.WriteErrorMessageToLog(string.Format(
                "Error - the product has the {0} attribute set to true, but no environment ini files were found.",
                TepProduct.InitializeEnvironmentAttributeName));
            Logger.Instance.WriteMessageToLog("Did you intend to include some env ini files? If not set that attribute to false.");
        }

        private bool AddTepFilesToPackage(Package package)
        {
            // Returns false when the product asks for environment initialisation but no env ini
            // file ends up packaged, even if every file was added.
            var listOfFilesPaths = this.InstallationDefinition.GetListOfFilesToPackage();
            var success = true;

            // An empty file list is valid on its own, so the package then holds only the manifest
            // and the icon.
            if (!listOfFilesPaths.Any())
            {
                Logger.Instance.WriteMessageToLog("No files are specified to be added to package.");
                if (this.InstallationDefinition.Product.InitializeEnvironment)
                {
                    WriteEnvIniMissingErrorMessageToLog();
                    return false;    
                }

                return true;
            }

            Logger.Instance.WriteMessageToLog("Adding files to package.");

            var envIniFilePackaged = false;
            foreach (var file in listOfFilesPaths)
            {
                // The compound assignment evaluates AddToPackage on every pass, so every file is
                // attempted and its errors logged even after one fails. The env ini flag is passed
                // by reference, starts false, and is checked after the loop.
                success &= file.AddToPackage(package, this.InstallationDefinition.SourcePathsHandler, ref envIniFilePackaged, this.InstallationDefinition.Product.InitializeEnvironment);
            }

            if (this.InstallationDefinition.Product.InitializeEnvironment && !envIniFilePackaged)
            {
                WriteEnvIniMissingErrorMessageToLog();
                return false;
            }

            return success;
        }

        private bool AddManifestToPackage(Package package, Version newProductVersion)
        {
            Logger.Instance.WriteMessageToLog("Adding manifest file to package:", this.tepDefinitionXmlFilePath);
            try
            {
                // A missing definition file skips the write and falls through to the error message
                // and false.
                if (File.Exists(this.tepDefinitionXmlFilePath))
                {
                    // The part name comes from the manifest file name constant through TepPath, so
                    // readers can find the manifest under a fixed name.
                    var packageUri = TepPath.CreateCompatiblePartUri(new Uri(TepObjectConstants.ManifestFileName, UriKind.Relative));
                    
                    PackagePart packagePart = package.CreatePart(packageUri, "text/xml", CompressionOption.Normal);
                    using (FileStream fileStream = new FileStream(this.tepDefinitionXmlFilePath, FileMode.Open, FileAccess.Read))
                    {
                        if (packagePart != null)
                        {
                            using (Stream stream = packagePart.GetStream())
                            {
                                // The manifest is streamed from the file unchanged unless an
                                // override is given, in which case the rewritten copy from
                                // ChangeProductVersionInManifest is written instead.
                                if (newProductVersion != null)
                                {
                                    using (var modifiedManifestStream = ChangeProductVersionInManifest(fileStream, newProductVersion))
                                    {
                                        FileUtilities.CopyStream(modifiedManifestStream, stream);
                                    }
                                }
                                else
                                {
                                    FileUtilities.CopyStream(fileStream, stream);
                                }
                            }
                        }
                    }

                    Logger.Instance.WriteMessageToLog("Added manifest file to package.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteExceptionToLog(ex);
            }

            Logger.Instance.WriteErrorMessageToLog("Error - Encountered a problem writing manifest to package file.");
            return false;
        }

        private bool AddIconToPackage(Package package)
        {
            // The icon path from the product is resolved against the definition's source paths. An
            // unresolved or missing file is an error, so every package built here must have an
            // icon.
            var sourceIconPath = InstallationDefinition.SourcePathsHandler.GetResolvedPath(InstallationDefinition.Product.IconPath);
            if (sourceIconPath == null || !File.Exists(sourceIconPath))
            {
                Logger.Instance.WriteErrorMessageToLog("Error - Cannot find file for path:", InstallationDefinition.Product.IconPath);
                return false;
            }

            Logger.Instance.WriteMessageToLog("Adding icon file:", sourceIconPath);
            try
            {
                var packageUri = TepPath.CreateCompatiblePartUri(new Uri(TepObjectConstants.IconFileName, UriKind.Relative));
   
                // The icon is stored without compression, unlike the manifest, which uses normal
                // compression.
                PackagePart packagePart = package.CreatePart(packageUri, "application/octet-stream", CompressionOption.NotCompressed);
                using (FileStream fileStream = new FileStream(sourceIconPath, FileMode.Open, FileAccess.Read))
                {
                    if (packagePart != null)
                    {
                        using (Stream stream = packagePart.GetStream())
                        {
                            FileUtilities.CopyStream(fileStream, stream);
                        }
                    }
                }

                Logger.Instance.WriteMessageToLog("Added Icon to package.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteExceptionToLog(ex);
            }

            Logger.Instance.WriteErrorMessageToLog("Error - Encountered a problem writing icon to package file.");
            return false;
        }
    }
}
