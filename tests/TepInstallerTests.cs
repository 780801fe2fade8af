using System.IO;
using System.Linq;
using System.Xml.Linq;
using Tekla.Structures.ObreZa.CommonUtilities;
using Tekla.Structures.ObreZa.Objects;
using Xunit;

namespace Tests
{
    public class TepInstallerTests
    {
        [Fact]
        public void InstallPutsEveryFileInPlaceAndRecordsIt()
        {
            using (var definition = new TestDefinition())
            {
                definition.AddSourceFile("readme.txt", "read me");
                definition.AddSourceFile("tool.exe", "not really a program");
                definition.AddSourceFile(Path.Combine("Macros", "First.cs"), "first");
                definition.AddSourceFile(Path.Combine("Macros", "Sub", "Second.cs"), "second");
                definition.AddSourceFile(Path.Combine("Macros", "notes.txt"), "not matched");
                definition.Write(@"<File Id=""Readme"" Source=""%SourceDir%\readme.txt"" Target=""%PluginDir%""/>
    <File Id=""Tool"" Source=""%SourceDir%\tool.exe"" Target=""%PluginDir%""/>
    <File Id=""Macros"" Source=""%SourceDir%\Macros\*.cs"" Target=""%PluginDir%\Macros"" Recursive=""yes""/>
    <Folder Id=""Empty"" Target=""%PluginDir%\Empty""/>");
                Assert.True(definition.Package());

                Assert.True(definition.Install(definition.PackagePath));

                var installed = new[] { "readme.txt", "tool.exe", Path.Combine("Macros", "First.cs"), Path.Combine("Macros", "Sub", "Second.cs") };
                foreach (var file in installed)
                {
                    Assert.Equal(File.ReadAllBytes(Path.Combine(definition.Root, "Source", file)), File.ReadAllBytes(Path.Combine(definition.PluginDir, file)));
                }

                Assert.False(File.Exists(Path.Combine(definition.PluginDir, "Macros", "notes.txt")));
                Assert.True(Directory.Exists(Path.Combine(definition.PluginDir, "Empty")));
                var runtime = XDocument.Load(Path.Combine(definition.PluginDir, "tool.exe.config")).Root.Element("startup").Element("supportedRuntime");
                Assert.Equal("v4.0", runtime.Attribute("version").Value);

                foreach (var file in new[] { "TestTool.tsep", "Manifest.xml", "Icon.png" })
                {
                    Assert.True(File.Exists(Path.Combine(definition.InstalledFolder, file)), file);
                }

                var record = XDocument.Load(Path.Combine(definition.InstalledFolder, "UninstallRecord", "InstalledFiles.xml"));
                var records = record.Descendants("File").ToDictionary(file => Path.GetFileName((string)file.Element("InstalledFile")), file => (string)file.Element("CheckSum"));
                Assert.Equal(new[] { "First.cs", "Second.cs", "readme.txt", "tool.exe" }, records.Keys.OrderBy(name => name, System.StringComparer.Ordinal));
                Assert.Equal(FileUtilities.GetCheckSum(Path.Combine(definition.PluginDir, "readme.txt")), records["readme.txt"]);
                var folders = record.Descendants("InstalledFolder").Select(folder => (string)folder).ToList();
                Assert.Contains(folders, folder => folder.EndsWith("Empty"));
                Assert.Contains(folders, folder => folder.EndsWith("Sub"));
            }
        }

        [Fact]
        public void InstallingALaterVersionReplacesTheFilesAndBacksUpThoseThatAskForIt()
        {
            using (var definition = new TestDefinition())
            {
                definition.AddSourceFile("settings.txt", "old settings, longer");
                definition.AddSourceFile("readme.txt", "old read me");
                definition.Write(@"<File Id=""Settings"" Source=""%SourceDir%\settings.txt"" Target=""%PluginDir%"" Backup=""yes""/>
    <File Id=""Readme"" Source=""%SourceDir%\readme.txt"" Target=""%PluginDir%""/>");
                Assert.True(definition.Package());
                // Both installs extract into the same temp folder of the caller's.
                var tempFolder = Path.Combine(definition.Root, "temp");
                Assert.True(definition.Install(definition.PackagePath, tempFolder: tempFolder));

                definition.AddSourceFile("settings.txt", "new settings");
                definition.AddSourceFile("readme.txt", "new read me");
                File.WriteAllText(definition.DefinitionPath, File.ReadAllText(definition.DefinitionPath).Replace("Version=\"1.0\"", "Version=\"1.1\""));
                Assert.True(definition.Package());

                Assert.True(definition.Install(definition.PackagePath, tempFolder: tempFolder));

                Assert.Equal("new settings", File.ReadAllText(Path.Combine(definition.PluginDir, "settings.txt")));
                Assert.Equal("new read me", File.ReadAllText(Path.Combine(definition.PluginDir, "readme.txt")));
                Assert.Equal("old settings, longer", File.ReadAllText(Path.Combine(definition.PluginDir, "settings.txt.bak")));
                Assert.False(File.Exists(Path.Combine(definition.PluginDir, "readme.txt.bak")));
            }
        }

        [Fact]
        public void SharedFilesAreCountedOncePerInstall()
        {
            using (var definition = new TestDefinition())
            {
                definition.AddSourceFile("sharedtool.exe", "not really a program");
                definition.AddSourceFile("shared.dll", "not really a library");
                definition.Write(@"<File Id=""Tool"" Source=""%SourceDir%\sharedtool.exe"" Target=""%PluginDir%"" Shared=""yes""/>
    <File Id=""Library"" Source=""%SourceDir%\shared.dll"" Target=""%PluginDir%"" Shared=""yes""/>");
                Assert.True(definition.Package());
                var shared = new[] { "sharedtool.exe", "shared.dll" }.Select(file => Path.Combine(definition.PluginDir, file)).ToList();
                try
                {
                    Assert.True(definition.Install(definition.PackagePath));

                    foreach (var file in shared)
                    {
                        Assert.True(TepObjectUtilities.GetSharedFileCount(file, out var count));
                        Assert.Equal(1, count);
                    }
                }
                finally
                {
                    var none = 0;
                    shared.ForEach(file => TepObjectUtilities.SetSharedFileCount(file, ref none));
                }
            }
        }

        [Fact]
        public void OnlyTheWildcardFilesThatAreInUseElsewhereAreShared()
        {
            using (var definition = new TestDefinition())
            {
                definition.AddSourceFile(Path.Combine("Macros", "First.cs"), "first");
                definition.AddSourceFile(Path.Combine("Macros", "Sub", "Second.cs"), "second");
                definition.Write(@"<File Id=""Macros"" Source=""%SourceDir%\Macros\*.cs"" Target=""%PluginDir%\Macros"" Recursive=""yes""/>");
                Assert.True(definition.Package());
                var first = Path.Combine(definition.PluginDir, "Macros", "First.cs");
                var second = Path.Combine(definition.PluginDir, "Macros", "Sub", "Second.cs");
                var inUse = 1;
                TepObjectUtilities.SetSharedFileCount(first, ref inUse);
                try
                {
                    Assert.True(definition.Install(definition.PackagePath));

                    Assert.True(TepObjectUtilities.GetSharedFileCount(first, out var count));
                    Assert.Equal(2, count);
                    Assert.True(TepObjectUtilities.GetSharedFileCount(second, out count));
                    Assert.Equal(0, count);
                }
                finally
                {
                    var none = 0;
                    TepObjectUtilities.SetSharedFileCount(first, ref none);
                    TepObjectUtilities.SetSharedFileCount(second, ref none);
                }
            }
        }

        [Fact]
        public void EveryComponentIsInstalledWhenOneFails()
        {
            using (var definition = new TestDefinition())
            {
                definition.AddSourceFile("readme.txt", "read me");
                definition.Write(@"<File Id=""Blocked"" Source=""%SourceDir%\readme.txt"" Target=""%PluginDir%\Blocked""/>", extra: @"<Component Id=""Second"" Guid=""1c2d3e4f-5a6b-4c7d-8e9f-0a1b2c3d4e5f"">
    <File Id=""Readme"" Source=""%SourceDir%\readme.txt"" Target=""%PluginDir%""/>
  </Component>");
                File.WriteAllText(definition.DefinitionPath, File.ReadAllText(definition.DefinitionPath).Replace(@"<ComponentRef ReferenceId=""Main""/>", @"<ComponentRef ReferenceId=""Main""/><ComponentRef ReferenceId=""Second""/>"));
                Assert.True(definition.Package());
                // A file where the first component's target folder should be makes it fail.
                Directory.CreateDirectory(definition.PluginDir);
                File.WriteAllText(Path.Combine(definition.PluginDir, "Blocked"), string.Empty);

                Assert.False(definition.Install(definition.PackagePath));

                Assert.True(File.Exists(Path.Combine(definition.PluginDir, "readme.txt")));
            }
        }

        [Fact]
        public void FilesForEnvironmentsThatAreNotInstalledAreSkipped()
        {
            using (var definition = new TestDefinition())
            {
                definition.AddSourceFile("uk.txt", "uk");
                definition.AddSourceFile("readme.txt", "read me");
                definition.Write(@"<File Id=""Uk"" Source=""%SourceDir%\uk.txt"" Target=""%ukEnvFolder%""/>
    <File Id=""Readme"" Source=""%SourceDir%\readme.txt"" Target=""%PluginDir%""/>");
                Assert.True(definition.Package());

                Assert.True(definition.Install(definition.PackagePath));

                Assert.False(File.Exists(Path.Combine(definition.DataDir, "environments", "uk", "uk.txt")));
                Assert.True(File.Exists(Path.Combine(definition.PluginDir, "readme.txt")));

                var environments = Path.Combine(definition.DataDir, "Environments");
                Directory.CreateDirectory(Path.Combine(environments, "usa"));
                File.WriteAllText(Path.Combine(environments, "usa", "env_usa.ini"), "");
                var tracker = new EnvironmentsTracker(definition.DataDir);
                Assert.False(tracker.TargetFolderIsInMissingEnvironment(Path.Combine(environments, "usa", "tools")));
                Assert.False(tracker.TargetFolderIsInMissingEnvironment(Path.Combine(environments, "common")));
                Assert.True(tracker.TargetFolderIsInMissingEnvironment(Path.Combine(environments, "uk")));

                Directory.CreateDirectory(Path.Combine(environments, "uk"));
                File.WriteAllText(Path.Combine(environments, "uk", "env_uk.ini"), "");
                tracker.Refresh();
                Assert.False(tracker.TargetFolderIsInMissingEnvironment(Path.Combine(environments, "uk")));
            }
        }

        [Fact]
        public void UnsupportedVersionCancelsAQueuedPackage()
        {
            using (var definition = new TestDefinition())
            {
                definition.AddSourceFile("readme.txt", "read me");
                definition.Write(@"<File Id=""Readme"" Source=""%SourceDir%\readme.txt"" Target=""%PluginDir%""/>");
                Assert.True(definition.Package());
                var queued = Path.Combine(TepObjectUtilities.GetPackagesToInstallFolderPathForVersion(definition.DataDir), "TestTool.tsep");
                Directory.CreateDirectory(Path.GetDirectoryName(queued));
                File.Copy(definition.PackagePath, queued);

                Assert.False(definition.Install(queued, "2016.0"));

                Assert.False(File.Exists(queued));
                Assert.True(File.Exists(Path.Combine(TepObjectUtilities.GetCancelledInstallationsFolderPathForVersion(definition.DataDir), "TestTool.tsep")));
                Assert.False(File.Exists(Path.Combine(definition.PluginDir, "readme.txt")));
                Assert.False(definition.Install(Path.Combine(definition.Root, "missing.tsep")));
            }
        }

        [Fact]
        public void PathVariablesResolveThroughOtherVariables()
        {
            var paths = new TepPathsHandler();
            paths.AddPath("Root", new TepPath(@"C:\Root"));
            paths.AddPath("Tools", new TepPath(@"%Root%\Tools"));

            Assert.Equal(@"C:\Root\Tools\a.txt", paths.GetResolvedPath(@"%Tools%\a.txt"));
            Assert.Null(paths.GetResolvedPath(@"%Missing%\a.txt"));
            paths.AddPath("Loop", new TepPath(@"%Back%\Loop"));
            paths.AddPath("Back", new TepPath(@"%Loop%\Back"));
            Assert.Null(paths.GetResolvedPath(@"%Loop%\a.txt"));

            using (var definition = new TestDefinition())
            {
                definition.AddSourceFile("readme.txt", "read me");
                definition.Write(@"<File Id=""Readme"" Source=""%SourceDir%\readme.txt"" Target=""%Missing%""/>");
                Assert.False(new TepPackager().ReadDefinitionFromXmlFile(definition.DefinitionPath));
            }
        }
    }
}
