/*
 * Builds a package holding one file and a shortcut, installs it into the temporary data folder,
 * and checks the link file and the uninstall record that the install leaves. Package must succeed
 * before Install, which reads the file at PackagePath. The second test shows that packaging
 * accepts an undefined location variable and that only the install rejects it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests
{
    public class TepProgramShortcutTests
    {
        [Fact]
        public void InstallWritesAndRecordsTheShortcut()
        {
            using (var definition = new TestDefinition())
            {
                definition.AddSourceFile("tool.txt", "tool");
                // PluginDir resolves under the data folder's common extensions folder, so the link
                // is expected at PluginDir\shortcuts and is named after the Name attribute.
                definition.Write(@"<File Id=""Tool"" Source=""%SourceDir%\tool.txt"" Target=""%PluginDir%""/>
    <Shortcut Id=""ToolLink"" Name=""Test Tool"" LocationDirectoryRef=""%PluginDir%\shortcuts"" TargetDirectoryRef=""%PluginDir%"" TargetFileName=""tool.txt"" WorkingDirectoryRef=""%PluginDir%""/>");

                Assert.True(definition.Package());
                Assert.True(definition.Install(definition.PackagePath));

                var shortcut = Path.Combine(definition.PluginDir, "shortcuts", "Test Tool.lnk");
                var bytes = File.ReadAllBytes(shortcut);
                // Compares the first four bytes, and the sixteen bytes after them, against fixed
                // values.
                Assert.Equal(0x4C, BitConverter.ToInt32(bytes, 0));
                Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(bytes.Skip(4).Take(16).ToArray()));
                // The target path is searched for in the raw bytes and must end with a null
                // character after tool.txt.
                var text = Encoding.Default.GetString(bytes);
                Assert.Contains(definition.DataDir, text);
                Assert.Contains(@"TestTool" + Path.DirectorySeparatorChar + "tool.txt\0", text);
                // The shortcut's path is recorded as an InstalledFile element in the uninstall
                // record under the installed folder.
                var record = File.ReadAllText(Path.Combine(definition.InstalledFolder, "UninstallRecord", "InstalledFiles.xml"));
                Assert.Contains("shortcuts" + Path.DirectorySeparatorChar + "Test Tool.lnk</InstalledFile>", record);
            }
        }

        [Fact]
        public void InstallFailsForAnUndefinedLocation()
        {
            using (var definition = new TestDefinition())
            {
                // There is no File element and %NoSuchFolder% is undefined, yet Package still
                // returns true.
                definition.Write(@"<Shortcut Id=""ToolLink"" Name=""Test Tool"" LocationDirectoryRef=""%NoSuchFolder%"" TargetFileName=""tool.txt""/>");

                Assert.True(definition.Package());
                Assert.False(definition.Install(definition.PackagePath));
            }
        }
    }
}
