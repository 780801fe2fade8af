using System.IO;
using System.Xml;
using Tekla.Structures.ObreZa.CommonUtilities;
using Tekla.Structures.ObreZa.Objects;
using Xunit;

namespace Tests
{
    public class DefinitionValidationTests
    {
        private static TepProduct ReadProduct(string id = "TestTool", string version = "1.0", string type = "Extension", string versions = @"<MinTeklaVersion Name=""2016.1""/>")
        {
            var document = new XmlDocument();
            document.LoadXml($@"<Product Id=""{id}"" UpgradeCode=""6f0c6a4e-2a8b-4c1e-9d1f-0a1b2c3d4e5f"" Version=""{version}"" Language=""1033"" Name=""Test Tool"" Manufacturer=""Tests"" IconPath=""icon.png"" Type=""{type}"">
  <TeklaVersions>{versions}</TeklaVersions>
</Product>");
            return TepProduct.CreateAndValidateProductFromXmlElement(document.DocumentElement);
        }

        [Fact]
        public void ProductRulesRefuseBadData()
        {
            Assert.NotNull(ReadProduct());
            Assert.Null(ReadProduct(id: "Test Tool"));
            Assert.Null(ReadProduct(versions: @"<MinTeklaVersion Name=""2020.0""/><MaxTeklaVersion Name=""2019.0""/>"));

            var invalidType = ReadProduct(type: "Invalid");
            Assert.Equal(ProductTypeEnum.Invalid, invalidType.Type);
            Assert.False(invalidType.ValidateType(true));

            Assert.True(ReadProduct().ValidateExtensionVersion());
            Assert.False(ReadProduct(version: "1.0.7").ValidateExtensionVersion());
            Assert.False(ReadProduct(version: "0.0").ValidateExtensionVersion());
        }

        [Fact]
        public void EnvironmentIniFilesNeedInitializeEnvironment()
        {
            using (var definition = new TestDefinition())
            {
                definition.AddSourceFile("env_test.ini", "[env]");
                definition.Write(@"<File Id=""Ini"" Source=""%SourceDir%\env_test.ini"" Target=""%PluginDir%""/>");
                Assert.False(definition.Package());

                definition.Write(@"<File Id=""Ini"" Source=""%SourceDir%\env_test.ini"" Target=""%PluginDir%""/>", @"Language=""1033"" Type=""Environment"" InitializeEnvironment=""true""");
                Assert.True(definition.Package());
            }
        }

        [Fact]
        public void DuplicateFilesAndMissingComponentsMakeTheDefinitionInvalid()
        {
            using (var definition = new TestDefinition())
            {
                definition.AddSourceFile("readme.txt", "read me");
                const string Readme = @"<File Id=""Readme"" Source=""%SourceDir%\readme.txt"" Target=""%PluginDir%""/>";

                definition.Write(Readme + Readme);
                Assert.False(new TepPackager().ReadDefinitionFromXmlFile(definition.DefinitionPath));

                definition.Write(Readme, extra: @"<Feature Id=""Other"" Title=""Other""><ComponentRef ReferenceId=""Missing""/></Feature>");
                Assert.False(new TepPackager().ReadDefinitionFromXmlFile(definition.DefinitionPath));

                definition.Write(Readme);
                Assert.True(new TepPackager().ReadDefinitionFromXmlFile(definition.DefinitionPath));

                var packager = new TepPackager();
                Assert.False(packager.ReadDefinitionFromXmlFile(Path.Combine(definition.Root, "missing.xml")));
                Assert.False(packager.TryGetPackageFromCurrentDefinition(definition.PackagePath, null, false, false, new FileStatusWrapper(), out _));
            }
        }

        [Fact]
        public void ComponentReferencesSkipOtherNodes()
        {
            var feature = new XmlDocument();
            feature.LoadXml(@"<Feature><!-- the main part --><ComponentRef ReferenceId=""Main""/></Feature>");
            Assert.Single(TepComponentRef.ReadComponentRefsFromXml(feature.DocumentElement.ChildNodes));
        }
    }
}
