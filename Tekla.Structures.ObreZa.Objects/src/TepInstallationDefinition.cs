using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
    /// <summary>
    /// Stores data about a TEP definition created from an xml input file.
    /// </summary>
    public class TepInstallationDefinition
    {
        #region Fields

        /// <summary>
        /// Lowest Major Revision number that allows \*.* or \$*.$* wildcards.
        /// </summary>
        private const int LowestMajorVersionNumberAllowingFileWildcards = 2;

        /// <summary>
        /// A list of supported file version definitions.
        /// </summary>
        private readonly List<Version> supportedTepVersions = new List<Version>
        {
            new Version(1, 0),
            new Version(2, 0)
        };

        /// <summary>
        /// A tekla version that is the lowest one that this definition (with a file version of 2.n) can be used with.
        /// </summary>
        private readonly TeklaVersion lowestTsVersionForTepVersion2 = new TeklaVersion("2016.1");

        /// <summary>
        /// Used to store the path to the xml file containing the installation definition.
        /// </summary>
        private string xmlFileDirectoryName;

        #endregion Fields

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="TepInstallationDefinition"/> class.
        /// </summary>
        /// <param name="xmlFilePath">Path to xml file containing installation definition.</param>
        /// <param name="targetTeklaVersion">The Tekla Version the plugin is to be installed into.</param>
        /// <param name="targetTeklaVersionDataDir">The user data folder for the targeted Tekla Version.</param>
        /// <remarks>
        /// The Installation definition details are read from an xml file.
        /// This is the original constructor made for VS package.
        /// </remarks>
        public TepInstallationDefinition(string xmlFilePath, TeklaVersion targetTeklaVersion, string targetTeklaVersionDataDir)
        {
            // The folder, not the file path, is kept so that relative source paths in the
            // definition resolve against where the xml file sits.
            this.XmlFileDirectoryName = new FileInfo(xmlFilePath).DirectoryName;

            // define the objects that will hold the data defined in the xml file.
            this.FileVersion = null;
            this.FileDictionary = new TepFileDictionary();
            this.ComponentDictionary = new TepComponentDictionary();
            this.FeatureDictionary = new TepFeatureDictionary();
            this.ShortcutDictionary = new Dictionary<string, TepProgramShortcut>();
            this.FolderDictionary = new TepEmptyFolderDictionary();

            // The file is opened read-only with shared read so that another reader of the same
            // definition does not make this constructor fail.
            using (var stream = File.Open(xmlFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The result is stored because the constructor cannot return it; callers must
                // check IsValidForInstalling before installing.
                this.IsValidForInstalling = this.PopulateDefinitionFromStream(stream, targetTeklaVersionDataDir);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TepInstallationDefinition"/> class.
        /// This constructor is for use by the packaging application as it does not need the rest of the full constructor's parameters.
        /// </summary>
        public TepInstallationDefinition()
        {
            // define the objects that will hold the data defined in the xml file.
            this.FileVersion = null;
            this.FileDictionary = new TepFileDictionary();
            this.ComponentDictionary = new TepComponentDictionary();
            this.FeatureDictionary = new TepFeatureDictionary();
            this.ShortcutDictionary = new Dictionary<string, TepProgramShortcut>();
            this.FolderDictionary = new TepEmptyFolderDictionary();
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// Gets the file version of the xml definition file.
        /// </summary>
        public Version FileVersion { get; private set; }

        /// <summary>
        /// Gets the definitions Product.
        /// </summary>
        public TepProduct Product { get; private set; }

        /// <summary>
        /// Gets a dictionary of the defined Components.
        /// </summary>
        public TepComponentDictionary ComponentDictionary { get; private set; }

        /// <summary>
        /// Gets a dictionary of the defined Files.
        /// </summary>
        public TepFileDictionary FileDictionary { get; private set; }

        /// <summary>
        /// Gets a dictionary of the defined features.
        /// </summary>
        public TepFeatureDictionary FeatureDictionary { get; private set; }

        /// <summary>
        /// Gets the SourcePathsHandler that defines the defined source paths.
        /// </summary>
        /// <remarks>
        /// Paths are used from this handler to handle the source Path definitions in the TEP.
        /// Variables defined here can be used as the root of a [Path] element's location.
        /// TEP Version = 2 for examples of this feature.
        /// </remarks>
        public TepPathsHandler SourcePathsHandler { get; private set; }

        /// <summary>
        /// Gets the TargetPathsHandler that defines the defined target paths.
        /// </summary>
        /// <remarks>
        /// Paths are used from this handler to handle the Target Path Definitions in the TEP.
        /// </remarks>
        public TepPathsHandler TargetPathsHandler { get; private set; }

        /// <summary>
        /// Gets a list of the defined shortcuts.
        /// </summary>
        public Dictionary<string, TepProgramShortcut> ShortcutDictionary { get; private set; }

        /// <summary>
        /// Gets a list of the defined empty folders to create.
        /// </summary>
        public TepEmptyFolderDictionary FolderDictionary { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the definition is valid and the installation can start.
        /// </summary>
        public bool IsValidForInstalling { get; set; }

        /// <summary>
        /// Gets the parameterised source directory part of the file path to each file.
        /// </summary>
        /// <remarks>
        /// The order of this list should match the order of the FileTargetPaths & FileDictionary.ToList().
        /// </remarks>
        internal List<string> FileSourcePaths => this.FileDictionary.ToList().Select(file => file.SourcePath.ParameterisedPath).ToList();

        /// <summary>
        /// Gets the parameterised target directory part of the file path to each file.
        /// </summary>
        /// <remarks>
        /// The order of this list should match the order of the FileSourcePaths & FileDictionary.ToList().
        /// </remarks>
        internal List<string> FileTargetPaths => this.FileDictionary.ToList().Select(file => file.TargetPath.ParameterisedPath).ToList();

        /// <summary>
        /// Gets or sets the directory that the xml file containing the definition is in.
        /// </summary>
        /// <remarks>
        /// This path is used to define the root path for any definitions specified with a relative path.
        /// This path may need to be overridden when unit testing, and a default is defined for this reason.
        /// </remarks>
        internal string XmlFileDirectoryName
        {
            get
            {
                // An empty or null directory falls back to a fixed path, so relative paths still
                // resolve when no xml file was given, as in unit tests.
                return string.IsNullOrEmpty(this.xmlFileDirectoryName) ? @"j:\dummytestpath\" : this.xmlFileDirectoryName;
            }

            set
            {
                this.xmlFileDirectoryName = value;
            }
        }

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Reads the manifest.xml file from the MS package and creates an InstallationPackageRecord containing the data in the manifest file.
        /// </summary>
        /// <param name="package">The MS package class.</param>
        /// <param name="targetTeklaVersion">The Tekla Version that the package is intended to be installed into.</param>
        /// <param name="targetTeklaVersionDataDir">The data folder for the intended Tekla Version.</param>
        /// <param name="environmentsTracker">A caching class to keep track of environments that have non empty installs before.</param>
        /// <returns>An InstallationPackageRecord record.</returns>
        /// <remarks>
        /// Reads the manifest.xml file from the MS package and then uses that to create an InstallationPackageRecord.
        /// If the package is not valid or cannot be read this method will return null.
        /// </remarks>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "This routine reads a manifest file from a package so is unavoidably complex.")]
        public static TepInstallationDefinition CreateDefinitionFromPackageManifest(Package package, TeklaVersion targetTeklaVersion, string targetTeklaVersionDataDir, IEnvironmentsTracker environmentsTracker = null)
        {
            // A null package is rejected at once, before any part lookup.
            if (package == null)
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage(nameof(TepInstallationDefinition), nameof(CreateDefinitionFromPackageManifest), nameof(package)));
            }

            var definition = new TepInstallationDefinition();
            Logger.Instance.WriteMessageToLog("Extracting and validating package manifest.");
            using (var manifestStream = new MemoryStream())
            {
                // The part name is run through the package's compatible-URI helper, since part
                // lookups fail for a name that is not in the form the package stores.
                var compatibleManifestUri = TepPath.CreateCompatiblePartUri(new Uri(TepObjectConstants.ManifestFileName, UriKind.Relative));
                // A missing manifest returns null rather than throwing, so callers can treat a
                // package without one the same as an invalid one.
                if (!package.PartExists(compatibleManifestUri))
                {
                    Logger.Instance.WriteMessageToLog("Error - Package manifest missing.");
                    return null;
                }

                // The part stream is copied into memory so the document is loaded from a seekable
                // stream that does not depend on the package part staying open.
                using (var partStream = package.GetPart(compatibleManifestUri).GetStream())
                {
                    FileUtilities.CopyStream(partStream, manifestStream);
                }
                // The copy leaves the position at the end; without rewinding, the xml load would
                // see an empty stream and throw.
                manifestStream.Seek(0, SeekOrigin.Begin);
                Logger.Instance.WriteMessageToLog("Reading package manifest.");
                // The return value is not used here; validity is read from IsValidForInstalling
                // below, which this call sets.
                definition.PopulateDefinitionFromStream(manifestStream, targetTeklaVersionDataDir, environmentsTracker);
            }

            if (definition.IsValidForInstalling)
            {
                Logger.Instance.WriteMessageToLog("Manifest is valid.");
                return definition;
            }

            Logger.Instance.WriteMessageToLog("Error - Manifest is not valid.");
            return null;
        }

        /// <summary>
        /// Populates a TEP installation definition from an input stream.
        /// </summary>
        /// <param name="inputStream">A data stream.</param>
        /// <param name="targetTeklaVersionDataDir">The target teklaVersion data folder.</param>
        /// <param name="environmentsTracker">A caching class to keep track of environments that have non empty installs before.</param>
        /// <returns>True if valid.</returns>
        public bool PopulateDefinitionFromStream(Stream inputStream, string targetTeklaVersionDataDir, IEnvironmentsTracker environmentsTracker = null)
        {
            var doc = new XmlDocument();
            // Malformed xml throws from here; it is not turned into a false result.
            doc.Load(inputStream);

            var tepnode = doc.SelectSingleNode(TepObjectConstants.TepNodeLabelInXmlFile);

            // A missing TEP root or an unsupported version stops reading before any other element,
            // since later checks depend on FileVersion being set.
            if (tepnode == null || !this.IsValidFileVersion(tepnode))
            {
                return false;
            }

            // Validity starts as true and each later step can only clear it, so every problem in
            // the file gets logged before the result is returned.
            this.IsValidForInstalling = true;

            // read from xml file
            this.ReadProductFromTepNode(tepnode);
            // Source and target paths must be read before files, shortcuts and the path checks,
            // because those resolve file paths through these handlers.
            this.ReadSourcePathsFromTepNode(tepnode);
            // The target handler also gets the data folder so that predefined output paths can
            // point into the chosen version's data folder.
            this.ReadTargetPathsFromTepNode(tepnode, targetTeklaVersionDataDir);
            this.ReadFilesFromTepNode(tepnode);
            this.ReadShortcutsFromTepNode(tepnode);
            this.ReadFoldersFromTepNode(tepnode);
            // Components are read before features so that the check for components used by
            // features has both dictionaries filled.
            this.ReadComponentsFromTepNode(tepnode);
            this.ReadFeaturesFromTepNode(tepnode);

            // This needs files and target paths, so it must run after both are read.
            this.CheckForEnvironmentIniFiles(environmentsTracker);

            // now test to make sure all the path variables are all resolved OK.
            this.IsValidForInstalling &= this.SourcePathsHandler.CheckAllPathVariablesAreResolvable();
            // The handlers are checked twice: once for their own variables, then again against the
            // paths the files actually use.
            this.IsValidForInstalling &= this.TargetPathsHandler.CheckAllPathVariablesAreResolvable();
            // These two checks use FileVersion and Product, so both must have been read first; a
            // null Product makes them fail rather than throw.
            this.IsValidForInstalling &= TestForWildcardFileCompatibility();
            this.IsValidForInstalling &= TestTepVersionAndMinTsVersionCompatibility();

            // now test the features / components ok
            this.IsValidForInstalling &= TestAllFeatureComponentsExist(this);

            // now test that the paths all resolve
            this.IsValidForInstalling &= this.SourcePathsHandler.CheckAllPathVariablesAreResolvable(this.FileSourcePaths);
            // FileSourcePaths and FileTargetPaths come from the same dictionary in the same order,
            // so index n in each list belongs to the same file.
            this.IsValidForInstalling &= this.TargetPathsHandler.CheckAllPathVariablesAreResolvable(this.FileTargetPaths);

            return this.IsValidForInstalling;
        }

        /// <summary>
        /// Gets a list of the files to used when setting up the package.
        /// </summary>
        /// <returns>a list of the files to used when setting up the package.</returns>
        public IList<TepFile> GetListOfFilesToPackage()
        {
            return this.FileDictionary.ToList();
        }

        /// <summary>
        /// Creates output file path by combining the defined output folder and the package name.
        /// </summary>
        /// <param name="appendProductVersionToName">A flag to determine if the file name should include the product version number.<see cref="IProductDetails"/>.</param>
        /// <returns>the final combined path.</returns>
        public string GetOutputFilePath(bool appendProductVersionToName)
        {
            string filePath = string.Empty;
            string filename = this.Product.GetOutputFileName(appendProductVersionToName);
            // This assumes the source handler defines TepOutputFolder; its parameterised form is
            // resolved to a real folder on the next line.
            string sourcePath = this.SourcePathsHandler.GetPath("TepOutputFolder").ParameterisedPath;
            string resolvedPath = this.SourcePathsHandler.GetResolvedPath(sourcePath);

            // An empty string is returned when there is no file name or no resolved folder, so
            // callers must check for an empty result.
            if (string.IsNullOrEmpty(filename) || string.IsNullOrEmpty(resolvedPath))
            {
                return filePath;
            }

            try
            {
                // FileInfo normalises the combined path to a full path and throws on invalid
                // characters, which the catch logs before returning the empty string.
                filePath = new FileInfo(Path.Combine(resolvedPath, filename)).FullName;
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteErrorMessageToLog("Error trying to create a valid output file path.");
                Logger.Instance.WriteExceptionToLog(ex);
            }

            return filePath;
        }

        /// <summary>
        /// Replaces the original definition product version with a new version number.
        /// For use when attempting to override version numbers like in build pipeline.
        /// </summary>
        /// <param name="newProductVersion">The new product version number.</param>
        public void OverrideProductVersion(Version newProductVersion)
        {
            Logger.Instance.WriteMessageToLog(string.Format("Overriding original package version: {0} in xml file with version: {1}.", this.Product.ProductVersion, newProductVersion));
            // This replaces the value on the shared Product, so any output file name built
            // afterwards with the version appended uses the new number.
            this.Product.ProductVersion = newProductVersion;
        }
        #endregion Public Methods

        #region Internal Methods

        /// <summary>
        /// Checks that all the features have components defined to install and that all component guids are in a feature
        /// </summary>
        /// <param name="definition">A Definition the check all the features and component data for</param>
        /// <returns>true if all components and features are okay and no duplication</returns>
        internal static bool TestAllFeatureComponentsExist(TepInstallationDefinition definition)
        {
            bool valid = true;

            // All references from all features are collected first, so the second loop can tell
            // whether a component is used anywhere.
            var allComponentRefsInAllFeatures = new List<TepComponentRef>();

            foreach (KeyValuePair<string, TepFeature> tepFeature in definition.FeatureDictionary)
            {
                TepFeature feature = tepFeature.Value;
                allComponentRefsInAllFeatures.AddRange(feature.ComponentRefs);

                foreach (TepComponentRef tepcomponentRef in feature.ComponentRefs)
                {
                    TepComponent tepComponent;

                    // Each reference is checked against the component dictionary; a missing one is
                    // logged, and checking goes on so every missing reference is reported.
                    if (!definition.ComponentDictionary.TryGetComponent(tepcomponentRef.ReferencedObjectId, out tepComponent))
                    {
                        Logger.Instance.WriteErrorMessageToLog(
                            $"Error - cannot find component: {tepcomponentRef.ReferencedObjectId} referenced in feature: {feature.ObjectId}");

                        valid = false;
                    }
                }
            }

            foreach (KeyValuePair<string, TepComponent> o in definition.ComponentDictionary)
            {
                TepComponent component = o.Value;
                // A component not referenced by any feature makes the definition invalid, since
                // nothing would ever install it.
                if (!allComponentRefsInAllFeatures.Any(componentRef => component.ObjectId == componentRef.ReferencedObjectId))
                {
                    Logger.Instance.WriteErrorMessageToLog($"Error - Component defined in file with id = {component.ObjectId} is not used in any feature.");
                    valid = false;
                }
            }

            return valid;
        }

        #endregion Internal Methods

        #region Private Methods

        /// <summary>
        /// This method should only record ini files as allowed paths if:
        /// 1. The paths root folder has never had anything installed into it before
        /// 2. If it has had something installed into it before and the ini path has already been registered.
        /// 
        /// This is to address the issue where an offical win64_vXX folder has been installed and an environment folder exists of the same version
        /// Because the asset update process in the stock TU install copies all new ini files to each vXX folder that can exist through an upgrade procedure.
        /// So if a folder has had a TU update applied then an env folder and the env wizard has not been changed (and can't really be) 
        /// then the new TU ini files will overwrite the env incorrectly.
        /// 
        /// So we track what paths have been initialised with TEP data if we see an ini file from TU change for the path we do not allow it.
        /// </summary>
        /// <param name="environmentsTracker">A data class to keep track of the environment folders that have had installations done into them.</param>
        private void CheckForEnvironmentIniFiles(IEnvironmentsTracker environmentsTracker)
        {
            // Without a tracker nothing is registered, as when the definition is read from an xml
            // file by the constructor.
            if (environmentsTracker == null)
            {
                return;
            }

            var files = this.FileDictionary.ToList();

            foreach (TepFile file in files)
            {
                string resolvedPath = this.TargetPathsHandler.GetResolvedPath(file.TargetPath.ParameterisedPath);
                string fileName = Path.GetFileName(file.SourcePath.GetLocationUriString());

                if (string.IsNullOrWhiteSpace(resolvedPath) || string.IsNullOrWhiteSpace(fileName))
                {
                    continue;
                }

                // Only names shaped as env_*.ini count as environment ini files; case is ignored,
                // so ENV_X.INI also matches.
                var isIni = fileName.StartsWith("env_", StringComparison.CurrentCultureIgnoreCase) && fileName.EndsWith(".ini", StringComparison.CurrentCultureIgnoreCase);
                // Trailing separators are trimmed so the same folder registers the same way with
                // or without a trailing slash.
                if (isIni && environmentsTracker.RegisterAllowedPath(resolvedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)))
                {
                    Logger.Instance.WriteMessageToLog(string.Format("Found environment ini file: {0} with target folder: {1}.", fileName, resolvedPath));
                    Logger.Instance.WriteMessageToLog("Installation to that folder was previously blocked as it was assumed to be an environment that had not been installed - is now unblocked.");
                    Logger.Instance.WriteBlankLine();
                }
            }
        }

        /// <summary>
        /// Read the xml file version from the input TepNode.
        /// </summary>
        /// <param name="tepnode">An xml node containing a TEP element.</param>
        /// <returns>True if the file version is valid and readable.</returns>
        private bool IsValidFileVersion(XmlNode tepnode)
        {
            // FileVersion is reset first so a failed read never leaves the version from an earlier
            // call.
            this.FileVersion = null;

            var xmlAttributeCollection = tepnode.Attributes;
            if (xmlAttributeCollection == null)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - no file version in xml file.");
                this.IsValidForInstalling = false;
                return false;
            }

            var versionAttribute = xmlAttributeCollection["Version"];
            if (versionAttribute == null || string.IsNullOrWhiteSpace(versionAttribute.Value))
            {
                Logger.Instance.WriteErrorMessageToLog("Error - no file version in xml file.");
                this.IsValidForInstalling = false;
                return false;
            }

            // For example, " 2.1 " gives major 2 and minor 1, and "2" gives minor 0; a non-numeric
            // part makes int.Parse throw instead of returning false.
            var val = versionAttribute.Value.Trim().Split('.');
            int major = int.Parse(val[0]);
            int minor = 0;

            if (val.Length > 1 && !string.IsNullOrWhiteSpace(val[1]))
            {
                minor = int.Parse(val[1]);
            }

            // Major must be at least 1; together with the supported list only 1.0 and 2.0 pass, so
            // "2.1" is rejected.
            if (minor >= 0 && major > 0)
            {
                this.FileVersion = new Version(major, minor);

                if (this.supportedTepVersions.Any(ver => ver == this.FileVersion))
                {
                    // version is okay
                    Logger.Instance.WriteMessageToLog("Reading xml file version:", this.FileVersion.ToString());
                    return true;
                }
            }

            // invalid
            Logger.Instance.WriteErrorMessageToLog(" Error - Unrecognised definition file version:", versionAttribute.Value.Trim());
            return false;
        }

        /// <summary>
        /// Read product data from the input TEP node.
        /// </summary>
        /// <param name="tepNode">An xml node containing a TEP element.</param>
        private void ReadProductFromTepNode(XmlNode tepNode)
        {
            var productNodeList = tepNode.SelectNodes("Product");
            if (productNodeList == null)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - unable to create product from xml file.");
                this.IsValidForInstalling = false;
                return;
            }

            // More than one Product is logged as invalid, but the first is still read so later
            // checks still have product data.
            if (productNodeList.Count > 1)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - more than one product block in the xml file.");
                this.IsValidForInstalling = false;
            }

            // With no Product element, productNodeList[0] is null, and the product factory
            // receives null.
            var productNode = (XmlElement)productNodeList[0];

            this.Product = TepProduct.CreateAndValidateProductFromXmlElement(productNode);

            if (this.Product == null)
            {
                this.IsValidForInstalling = false;
            }
        }

        /// <summary>
        /// Reads source path locations from tep node.
        /// </summary>
        /// <param name="tepNode">An xml node containing a TEP element.</param>
        private void ReadSourcePathsFromTepNode(XmlNode tepNode)
        {
            var paths = TepPathsHandler.CreatePathHandlerFromXmlNode(tepNode, "SourcePathVariables", "SourcePathVariable");
            this.SourcePathsHandler = paths.Item2;
            // The handler is still kept when reading reports a problem, so later steps can log
            // further errors instead of failing on a null handler.
            this.IsValidForInstalling &= paths.Item1;
            // Predefined input paths are added after the file's own variables and are rooted at
            // the xml file's folder.
            this.SourcePathsHandler.AddPredefinedInputPaths(this.XmlFileDirectoryName);
        }

        /// <summary>
        /// Reads target path locations from tep node.
        /// </summary>
        /// <param name="tepNode">An xml node containing a TEP element.</param>
        /// <param name="targetTeklaVersionDataDir">The target Tekla version's data folder.</param>
        private void ReadTargetPathsFromTepNode(XmlNode tepNode, string targetTeklaVersionDataDir)
        {
            var paths = TepPathsHandler.CreatePathHandlerFromXmlNode(tepNode, "TargetPathVariables", "PathVariable");
            this.TargetPathsHandler = paths.Item2;
            this.IsValidForInstalling &= paths.Item1;
            this.TargetPathsHandler.AddPredefinedOutputPaths(this.XmlFileDirectoryName, targetTeklaVersionDataDir);
        }

        /// <summary>
        /// Read the file data out of the input Tep xml node.
        /// </summary>
        /// <param name="tepNode">TEP xml node.</param>
        private void ReadFilesFromTepNode(XmlNode tepNode)
        {
            var nodeList = tepNode.SelectNodes("File");
            if (nodeList == null)
            {
                 return;
            }

            // Cast throws if a non-element node is returned; SelectNodes with an element name only
            // returns elements.
            foreach (var node in nodeList.Cast<XmlElement>())
            {
                if (node == null || !node.HasAttributes)
                {
                    Logger.Instance.WriteErrorMessageToLog("Error - invalid file element in xml file.");
                    this.IsValidForInstalling = false;
                    continue;
                }

                TepFile file = TepFile.CreateFromXmlElement(node);

                // A file the factory cannot build is skipped without clearing validity here.
                if (file == null) continue;

                // A duplicate file makes AddFile clear validity, while the first copy stays in the
                // dictionary.
                this.AddFile(file);
            }
        }

        /// <summary>
        /// Read the list of empty folders that must be handled in the input Tep xml node.
        /// </summary>
        /// <param name="tepNode">TEP xml node.</param>
        private void ReadFoldersFromTepNode(XmlNode tepNode)
        {
            var nodeList = tepNode.SelectNodes("Folder");
            if (nodeList == null)
            {
                return;
            }

            foreach (var node in nodeList.Cast<XmlElement>())
            {
                if (node == null || !node.HasAttributes)
                {
                    Logger.Instance.WriteErrorMessageToLog("Error - invalid folder element in xml file.");
                    this.IsValidForInstalling = false;
                    continue;
                }

                TepEmptyFolder folder = TepEmptyFolder.CreateFromXmlElement(node);

                if (folder == null) continue;

                this.AddFolder(folder);
            }
        }

        /// <summary>
        /// Read the component data out of the input Tep xml node.
        /// </summary>
        /// <param name="tepNode">TEP xml node.</param>
        private void ReadComponentsFromTepNode(XmlNode tepNode)
        {
            if (tepNode == null)
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage(nameof(TepInstallationDefinition), nameof(ReadComponentsFromTepNode), nameof(tepNode)));
            }

            // read the workarea settings
            var components = TepComponent.GetListOfComponentsFromXml(tepNode.SelectNodes("Component"), this);
            foreach (var component in components)
            {
                if (component == null)
                {
                    Logger.Instance.WriteErrorMessageToLog("Error - In TepInstallationDefinition.ReadComponentsFromTepNode() Component is null.");
                    continue;
                }

                // Duplicates are checked through GuidTracker, which can hold GUIDs seen outside
                // this definition; the component is still added so other checks can go on.
                if (GuidTracker.IsDuplicatedGuid(component.ComponentGuid))
                {
                    Logger.Instance.WriteErrorMessageToLog("Error - Component Guid is duplicated.");
                    this.IsValidForInstalling = false;
                }

                this.ComponentDictionary.AddComponent(component);
            }
        }

        /// <summary>
        /// Read the feature data out of the input Tep xml node.
        /// </summary>
        /// <param name="tepNode">TEP xml node.</param>
        private void ReadFeaturesFromTepNode(XmlNode tepNode)
        {
            var nodeList = tepNode.SelectNodes("Feature");

            // SelectNodes gives an empty list, not null, for a file with no Feature elements.
            if (nodeList == null || nodeList.Count == 0)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - unable to find any features in xml file - there must be at least one.");
                this.IsValidForInstalling = false;
                return;
            }

            foreach (var node in nodeList.OfType<XmlElement>())
            {
                if (!(node is XmlElement xmlElement))
                {
                    continue;
                }

                string id = xmlElement.GetAttribute("Id");
                string title = xmlElement.GetAttribute("Title");

                // A feature with no Id or Title is skipped without logging or clearing validity,
                // so its components then fail the unused-component check.
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(title))
                {
                    continue;
                }

                var feature = new TepFeature(id, title);
                var componentNodes = xmlElement.SelectNodes("ComponentRef");
                feature.AddComponentRefs(TepComponentRef.ReadComponentRefsFromXml(componentNodes));
                this.AddFeature(feature);
            }
        }

        private void ReadShortcutsFromTepNode(XmlNode tepNode)
        {
            var nodeList = tepNode.SelectNodes("Shortcut");
            if (nodeList == null)
            {
                return;
            }

            foreach (var node in nodeList.Cast<XmlElement>())
            {
                if (node == null || !node.HasAttributes)
                {
                    Logger.Instance.WriteErrorMessageToLog("Error - Invalid Shortcut element in xml file.");
                    this.IsValidForInstalling = false;
                    continue;
                }

                TepProgramShortcut shortcut = TepProgramShortcut.CreateFromXmlElement(node);
                if (shortcut != null && shortcut.IsValid() && !this.ShortcutDictionary.ContainsKey(shortcut.ObjectId))
                {
                    // add id to dictionary
                    this.ShortcutDictionary.Add(shortcut.ObjectId, shortcut);
                }
                else
                {
                    Logger.Instance.WriteErrorMessageToLog("Error - Invalid Shortcut element in xml file.");
                    this.IsValidForInstalling = false;
                }
            }
        }

        /// <summary>
        /// Add a TepFeature to the installation definition.
        /// </summary>
        /// <param name="feature">The feature definition to add.</param>
        private void AddFeature(TepFeature feature)
        {
            // Add to definition - continue methods called will also check feature data.
            if (!this.FeatureDictionary.AddFeature(feature))
            {
                this.IsValidForInstalling = false;
            }
        }

        /// <summary>
        /// Add a TepFile to the installation definition.
        /// </summary>
        /// <param name="file">The file to add.</param>
        private void AddFile(TepFile file)
        {
            if (!this.FileDictionary.Add(file))
            {
                this.IsValidForInstalling = false;
            }
        }

        /// <summary>
        /// Add a TepEmptyFolder to the installation definition.
        /// </summary>
        /// <param name="folder">The empty folder definition to add.</param>
        private void AddFolder(TepEmptyFolder folder)
        {
            if (!this.FolderDictionary.Add(folder))
            {
                this.IsValidForInstalling = false;
            }
        }

        /// <summary>
        /// Test to ensure any file wildcards being used are compatible with the Min TS Version and TEP Version found in the TEP definition.
        /// </summary>
        /// <returns>True if cross version defined in this definition is compatible.</returns>
        private bool TestForWildcardFileCompatibility()
        {
            if (!this.FileWildCardsInUse())
            {
                return true;
            }

            if (this.Product == null)
            {
                return false;
            }

            var testTsVersionNOK = !this.Product.MinSupportedTeklaVersion.IsFileWildcardCompatibleVersion();
            // Wildcards need both a file version of at least 2 and a product minimum version at or
            // above the wildcard limit; each failed condition is logged apart.
            var testTepVersionNOK = this.FileVersion.Major < LowestMajorVersionNumberAllowingFileWildcards;

            if (!testTsVersionNOK && !testTepVersionNOK)
            {
                return true;
            }

            Logger.Instance.WriteErrorMessageToLog("Error - the installation definition uses wildcards for file paths so: ");
            if (testTsVersionNOK)
            {
                Logger.Instance.WriteErrorMessageToLog("The minimum supported Tekla Structures version in the product data must be greater than or equal to: " + TeklaVersion.LowestFileWildcardCompatibleVersion);
            }

            if (testTepVersionNOK)
            {
                Logger.Instance.WriteErrorMessageToLog("The minimum supported TEP Version in the product data must be greater than or equal to: " + LowestMajorVersionNumberAllowingFileWildcards.ToString());
            }

            return false;
        }

        /// <summary>
        /// Test to see if any files defined in the TEP definition use \*.* or \$*.$* style wild cards in file and folder names.
        /// </summary>
        /// <returns>True if wildcards are in use in the definition supplied</returns>
        private bool FileWildCardsInUse()
        {
            return this.FileDictionary.ToList().Any(tepFile => TepObjectUtilities.PathEndsWithWildcards(tepFile.SourcePath.ParameterisedPath));
        }

        /// <summary>
        /// Test to see that the current definition's Product data only specifies a min ts version compatible with the TepMajorVersion.
        /// </summary>
        /// <returns>True unless Major version = 2 and MinTsVersion is less than 2016.1</returns>
        private bool TestTepVersionAndMinTsVersionCompatibility()
        {
            if (this.Product == null)
            {
                return false;
            }

            // Only major version 2 has a lower limit on the product minimum version; version 1
            // always passes this check.
            if (this.FileVersion.Major != 2 || this.Product.MinSupportedTeklaVersion >= this.lowestTsVersionForTepVersion2)
            {
                return true;
            }

            Logger.Instance.WriteErrorMessageToLog($"Error - In the project file the TEP Major Version = {this.FileVersion.Major}, this requires the product minimum Tekla Structures version to be >= {this.lowestTsVersionForTepVersion2}");
            return false;
        }

        #endregion Private Methods
    }
}
