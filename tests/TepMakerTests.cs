/*
 * Runs the package maker's command-line entry point end to end against throwaway definitions, then
 * checks its exit code and the package it writes. Each test builds a TestDefinition with
 * CreateDefinition, writes a component body with Write, and calls Run. Run always passes the
 * definition path, the package path and a log folder inside the temporary root before any extra
 * options. Success is an exit code of zero, and every failing case also asserts that no package
 * file was left behind. Disposing the definition deletes the whole temporary tree, so the tests
 * share no files.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml;
using Xunit;

namespace Tests
{
    public class TepMakerTests
    {
        /// <summary>
        /// One single-file entry and one wildcard entry; the wildcard matches only the .cs files
        /// under Macros, so notes.txt from CreateDefinition has to stay out of the package.
        /// </summary>
        private const string FileAndWildcard = @"<File Id=""Readme"" Source=""%SourceDir%\readme.txt"" Target=""%PluginDir%""/>
    <File Id=""Macros"" Source=""%SourceDir%\Macros\*.cs"" Target=""%PluginDir%\Macros""/>";

        /// <summary>
        /// Extra options are appended after the fixed -i, -o and -l pairs, so Run(definition, "-v",
        /// "2.3") gives eight arguments with -v and 2.3 last.
        /// </summary>
        private static int Run(TestDefinition definition, params string[] options)
        {
            var args = new[] { "-i", definition.DefinitionPath, "-o", definition.PackagePath, "-l", Path.Combine(definition.Root, "Logs") };
            return TepMaker.Program.Main(args.Concat(options).ToArray());
        }

        /// <summary>
        /// Four source files, of which FileAndWildcard matches three: readme.txt, First.cs and
        /// Second.cs.
        /// </summary>
        private static TestDefinition CreateDefinition()
        {
            var definition = new TestDefinition();
            definition.AddSourceFile("readme.txt", "read me");
            definition.AddSourceFile(Path.Combine("Macros", "First.cs"), "first");
            definition.AddSourceFile(Path.Combine("Macros", "Second.cs"), "second");
            definition.AddSourceFile(Path.Combine("Macros", "notes.txt"), "not matched");
            return definition;
        }

        /// <summary>
        /// Opens the built package read-only and reads the Version attribute of the Product element
        /// under the TEP root in the /Manifest.xml part; the package is closed before the value is
        /// returned.
        /// </summary>
        private static string ReadManifestVersion(string packagePath)
        {
            using (var package = Package.Open(packagePath, FileMode.Open, FileAccess.Read))
            {
                var document = new XmlDocument();
                document.Load(package.GetPart(new Uri("/Manifest.xml", UriKind.Relative)).GetStream());
                return ((XmlElement)document.SelectSingleNode("TEP/Product")).GetAttribute("Version");
            }
        }

        [Fact]
        public void MainBuildsThePackage()
        {
            using (var definition = CreateDefinition())
            {
                definition.Write(FileAndWildcard);

                Assert.Equal(0, Run(definition));

                using (var package = Package.Open(definition.PackagePath, FileMode.Open, FileAccess.Read))
                {
                    // Part URIs are unescaped so the string checks below compare against readable
                    // paths.
                    var parts = package.GetParts().Select(part => Uri.UnescapeDataString(part.Uri.ToString())).ToList();
                    Assert.Contains("/Manifest.xml", parts);
                    Assert.Contains("/Icon.png", parts);
                    // Exactly three parts start with /SOURCEDIR, one per matched source file, so a
                    // packaged notes.txt would make this four.
                    Assert.Equal(3, parts.Count(part => part.StartsWith("/SOURCEDIR")));
                    Assert.Contains(parts, part => part.EndsWith("readme.txt"));
                    Assert.Contains(parts, part => part.EndsWith("First.cs"));
                    Assert.Contains(parts, part => part.EndsWith("Second.cs"));
                }
            }
        }

        [Fact]
        public void VersionOptionsNameTheFileAndRewriteTheManifest()
        {
            using (var definition = CreateDefinition())
            {
                definition.Write(FileAndWildcard);

                // With -a the output name gains the definition's product version, so TestTool.tsep
                // is written as TestTool_1.0.tsep.
                Assert.Equal(0, Run(definition, "-a"));
                Assert.True(File.Exists(Path.Combine(definition.Root, "out", "TestTool_1.0.tsep")));

                // -v overrides the version, and the manifest inside the package then carries 2.3
                // instead of the definition's 1.0.
                Assert.Equal(0, Run(definition, "-v", "2.3"));
                Assert.Equal("2.3", ReadManifestVersion(definition.PackagePath));
            }
        }

        [Fact]
        public void DefinitionWithoutTypeBuildsOnlyWithWarnOption()
        {
            using (var definition = CreateDefinition())
            {
                // The product attributes leave out Type, so the build fails by default and passes
                // only when -w is given.
                definition.Write(FileAndWildcard, product: @"Language=""1033""");

                Assert.NotEqual(0, Run(definition));
                Assert.False(File.Exists(definition.PackagePath));
                Assert.Equal(0, Run(definition, "-w"));
                Assert.True(File.Exists(definition.PackagePath));
            }
        }

        [Fact]
        public void BadCommandLinesFail()
        {
            using (var definition = CreateDefinition())
            {
                definition.Write(FileAndWildcard);
                // A .zip output path sits beside the default one so the test can check that
                // neither file was created.
                var badPackagePath = Path.Combine(definition.Root, "out", "TestTool.zip");

                // Four separate failures: an unknown option, an output name without the .tsep
                // extension, a one-part version, and -o with no value.
                Assert.NotEqual(0, Run(definition, "-x"));
                Assert.NotEqual(0, TepMaker.Program.Main(new[] { "-i", definition.DefinitionPath, "-o", badPackagePath }));
                Assert.NotEqual(0, Run(definition, "-v", "2"));
                Assert.NotEqual(0, TepMaker.Program.Main(new[] { "-i", definition.DefinitionPath, "-o" }));
                Assert.False(File.Exists(definition.PackagePath));
                Assert.False(File.Exists(badPackagePath));
            }
        }

        /// <summary>
        /// Each row changes the default definition: TEP version 3.0, an added component that no
        /// feature references, language 1036, or TEP version 1.0 with a 2016.0 minimum. The
        /// versions argument replaces both default version elements, so every row also leaves out
        /// the 2019.0 one.
        /// </summary>
        [Theory]
        [InlineData("3.0", @"Language=""1033"" Type=""Extension""", @"<MinTeklaVersion Name=""2016.1""/>", "")]
        [InlineData("2.0", @"Language=""1033"" Type=""Extension""", @"<MinTeklaVersion Name=""2016.1""/>", @"<Component Id=""Unused"" Guid=""9e8d7c6b-5a4f-4e3d-8c2b-1a0f9e8d7c6b""/>")]
        [InlineData("2.0", @"Language=""1036"" Type=""Extension""", @"<MinTeklaVersion Name=""2016.1""/>", "")]
        [InlineData("1.0", @"Language=""1033"" Type=""Extension""", @"<MinTeklaVersion Name=""2016.0""/>", "")]
        public void InvalidDefinitionsLeaveNoPackage(string tepVersion, string product, string versions, string extra)
        {
            using (var definition = CreateDefinition())
            {
                definition.Write(FileAndWildcard, product, versions, tepVersion, extra);

                Assert.NotEqual(0, Run(definition));
                Assert.False(File.Exists(definition.PackagePath));
            }
        }
    }
}
