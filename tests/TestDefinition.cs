/*
 * Builds a throwaway work area for the package tests under one random folder in the system temp
 * folder: a definition file, an icon, source files and a data folder to install into. Tests add
 * source files and write a definition. They then either call Package and Install here or run the
 * command-line maker against DefinitionPath and PackagePath. Logging is pointed into the same
 * folder on construction, and Dispose flushes the log before deleting the whole tree.
 */
using System;
using System.IO;
using Tekla.Structures.ObreZa;
using Tekla.Structures.ObreZa.CommonUtilities;
using Tekla.Structures.ObreZa.Objects;

namespace Tests
{
    /// <summary>
    /// A temporary folder holding a definition, its icon and its source files, and a data folder to
    /// install into.
    /// </summary>
    internal sealed class TestDefinition : IDisposable
    {
        public TestDefinition()
        {
            // A new GUID for each instance keeps repeated or parallel tests from sharing files.
            Root = Path.Combine(Path.GetTempPath(), "TepTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Root, "Source"));
            DataDir = Path.Combine(Root, "Data");
            Directory.CreateDirectory(DataDir);
            // Four fixed bytes serve as the icon file that the definition's IconPath points to.
            File.WriteAllBytes(Path.Combine(Root, "icon.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
            Logger.Instance.SetLogFileFolder(Path.Combine(Root, "Logs"));
        }

        public string Root { get; }

        public string DataDir { get; }

        public string DefinitionPath => Path.Combine(Root, "definition.xml");

        public string PackagePath => Path.Combine(Root, "out", "TestTool.tsep");

        /// <summary>
        /// The folder that %commonEnvFolder%\extensions\TestTool resolves to when these tests
        /// install.
        /// </summary>
        public string PluginDir => Path.Combine(DataDir, "environments", "common", "extensions", "TestTool");

        /// <summary>
        /// Creates any missing subfolders, so a path such as Macros\First.cs works, and returns the
        /// full path.
        /// </summary>
        public string AddSourceFile(string relativePath, string text)
        {
            var path = Path.Combine(Root, "Source", relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Writes the definition with the given component body; the product attributes and the
        /// version elements can be replaced.
        /// </summary>
        public void Write(string componentBody, string product = "Language=\"1033\" Type=\"Extension\"", string versions = "<TeklaVersion Name=\"2019.0\"/><MinTeklaVersion Name=\"2016.1\"/>", string tepVersion = "2.0", string extra = "")
        {
            // Source paths are relative to the definition folder through
            // %TEPDEFINITIONFILEFOLDER%, so SourceDir is Root\Source and the output folder is
            // Root\out, which matches PackagePath. The product text is inserted verbatim into the
            // Product element, and extra is placed after the Feature.
            File.WriteAllText(DefinitionPath, $@"<TEP Version=""{tepVersion}"">
  <Product Id=""TestTool"" UpgradeCode=""6f0c6a4e-2a8b-4c1e-9d1f-0a1b2c3d4e5f"" Version=""1.0"" Name=""Test Tool"" Manufacturer=""Tests"" Description=""A test package"" IconPath=""%TEPDEFINITIONFILEFOLDER%\icon.png"" {product}>
    <TeklaVersions>{versions}</TeklaVersions>
  </Product>
  <SourcePathVariables>
    <SourcePathVariable Id=""SourceDir"" Value=""%TEPDEFINITIONFILEFOLDER%\Source""/>
    <SourcePathVariable Id=""TepOutputFolder"" Value=""%TEPDEFINITIONFILEFOLDER%\out""/>
  </SourcePathVariables>
  <TargetPathVariables>
    <PathVariable Id=""PluginDir"" Value=""%commonEnvFolder%\extensions\TestTool""/>
  </TargetPathVariables>
  <Component Id=""Main"" Guid=""0d5b8f3e-7c2a-4b6e-8f1d-2e3f4a5b6c7d"">
    {componentBody}
  </Component>
  <Feature Id=""MainFeature"" Title=""Main""><ComponentRef ReferenceId=""Main""/></Feature>
  {extra}
</TEP>");
        }

        /// <summary>Builds the package with TepPackager, as the package maker does.</summary>
        public bool Package()
        {
            // The definition is read first, and the package is built only if that succeeds; the
            // trailing out value is discarded.
            var packager = new TepPackager();
            return packager.ReadDefinitionFromXmlFile(DefinitionPath) &&
                packager.TryGetPackageFromCurrentDefinition(PackagePath, null, false, false, new FileStatusWrapper(), out _);
        }

        /// <summary>Installs a package as the host does.</summary>
        public bool Install(string packagePath, string version = "2019.0", string tempFolder = null)
        {
            // Installs for the given version into DataDir, with Root\bin as the second folder
            // argument.
            var installer = new TepInstaller(new TeklaVersion(version), DataDir, Path.Combine(Root, "bin"), new EnvironmentsTracker(DataDir), tempFolder);
            return installer.PackageFileExists(packagePath) && installer.OpenPackageAndInstallFiles(false);
        }

        /// <summary>
        /// The folder name joins the product name, version and upgrade code written by Write, each
        /// in braces.
        /// </summary>
        public string InstalledFolder => Path.Combine(TepObjectUtilities.GetInstalledExtensionsFolderPathForVersion(DataDir), "{Test Tool}{1.0}{6f0c6a4e-2a8b-4c1e-9d1f-0a1b2c3d4e5f}");

        public void Dispose()
        {
            // The log is flushed before the delete because its folder lies inside Root.
            Logger.Instance.FlushLog();
            Directory.Delete(Root, true);
        }
    }
}
