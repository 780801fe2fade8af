using System;
using System.IO;
using Tekla.Structures.ObreZa.CommonUtilities;
using Tekla.Structures.ObreZa.Objects;
using Xunit;

namespace Tests
{
    public class CommonUtilitiesTests
    {
        [Fact]
        public void LoggerWritesTheDatedLogAndKeepsItsErrorState()
        {
            using (var definition = new TestDefinition())
            {
                var folder = Path.Combine(definition.Root, "OwnLogs");
                var todaysLog = Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd") + "_TSEP.log");
                var oldLog = Path.Combine(folder, "2020-01-01_TSEP.log");
                Directory.CreateDirectory(folder);
                File.WriteAllText(oldLog, "old");
                Logger.Instance.SetLogFileFolder(folder);
                Assert.False(File.Exists(oldLog));

                Logger.Instance.ResetErrorState();
                Logger.Instance.WriteMessageToLog("A plain entry");
                Assert.False(Logger.Instance.IsInErrorState());
                Logger.Instance.WriteErrorMessageToLog("Error - an entry");
                Assert.True(Logger.Instance.IsInErrorState());
                Logger.Instance.ResetErrorState();
                Assert.False(Logger.Instance.IsInErrorState());
                Assert.Contains("A plain entry", File.ReadAllText(todaysLog));

                File.WriteAllText(oldLog, "old");
                Assert.True(Logger.Instance.TryCleanUpAllLogFiles(out var errorMessage));
                Assert.Equal(string.Empty, errorMessage);
                Assert.False(File.Exists(oldLog));
                Assert.DoesNotContain("A plain entry", File.ReadAllText(todaysLog));
            }
        }

        [Fact]
        public void BackupsTakeTheNextFreeName()
        {
            using (var definition = new TestDefinition())
            {
                var target = definition.AddSourceFile("target.txt", "target");

                foreach (var suffix in new[] { ".bak", ".bak0", ".bak1" })
                {
                    Assert.True(FileUtilities.TryBackupTargetFile(target, null, false, out var backup));
                    Assert.Equal(target + suffix, backup);
                    Assert.Equal("target", File.ReadAllText(backup));
                }
            }
        }

        [Fact]
        public void EmptyPackageFoldersAreRemovedUpToTheQueue()
        {
            using (var definition = new TestDefinition())
            {
                var queue = TepObjectUtilities.GetPackagesToInstallFolderPathForVersion(definition.DataDir);
                var inner = Path.Combine(queue, "Outer", "Inner");
                Directory.CreateDirectory(inner);

                FileUtilities.DeletePackageFolderTreeIfEmptyChildOfToBeInstalledFolder(Path.Combine(inner, "TestTool.tsep"), queue);
                Assert.False(Directory.Exists(Path.Combine(queue, "Outer")));
                Assert.True(Directory.Exists(queue));

                Directory.CreateDirectory(inner);
                File.WriteAllText(Path.Combine(queue, "Outer", "Other.tsep"), string.Empty);
                FileUtilities.DeletePackageFolderTreeIfEmptyChildOfToBeInstalledFolder(Path.Combine(inner, "TestTool.tsep"), queue);
                Assert.False(Directory.Exists(inner));
                Assert.True(Directory.Exists(Path.Combine(queue, "Outer")));
            }
        }
    }
}
