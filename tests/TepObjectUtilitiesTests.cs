/*
 * Calls TepObjectUtilities helpers and the stored message handler directly, with no packaging
 * step. The file-name and version-string tests check inputs against outputs alone. The queue and
 * message tests work inside a fresh TestDefinition data folder, so the per-version folders
 * computed from it start empty and are removed on dispose.
 */
using System;
using System.IO;
using Tekla.Structures.ObreZa.Objects;
using Xunit;

namespace Tests
{
    public class TepObjectUtilitiesTests
    {
        [Fact]
        public void VersionsAreAppendedToFileNames()
        {
            var folder = Path.Combine(Path.GetTempPath(), "out");
            // The version goes before the extension as _1.2; a path with no extension or a null
            // version gives null instead of a name.
            Assert.Equal(Path.Combine(folder, "TestTool_1.2.tsep"), TepObjectUtilities.AppendProductVersionToFileName(Path.Combine(folder, "TestTool.tsep"), new Version(1, 2)));
            Assert.Null(TepObjectUtilities.AppendProductVersionToFileName(Path.Combine(folder, "TestTool"), new Version(1, 2)));
            Assert.Null(TepObjectUtilities.AppendProductVersionToFileName(Path.Combine(folder, "TestTool.tsep"), null));
        }

        /// <summary>
        /// Worked cases: 99.1 becomes 2099.1, 160.0 becomes 2016.0, a bare 2020 gains .0, a third
        /// part such as .3 is dropped, Work maps to 2099.1, and text that is not a version, empty
        /// included, gives null.
        /// </summary>
        [Theory]
        [InlineData("99.1", "2099.1")]
        [InlineData("Work", "2099.1")]
        [InlineData("160.0", "2016.0")]
        [InlineData("2020", "2020.0")]
        [InlineData("2021.1.3", "2021.1")]
        [InlineData("abc", null)]
        [InlineData("", null)]
        public void VersionStringsAreRationalized(string input, string expected)
        {
            Assert.Equal(expected, TepObjectUtilities.RationalizeVersionString(input));
        }

        [Fact]
        public void InvalidPackagesLeaveTheQueue()
        {
            using (var definition = new TestDefinition())
            {
                // The broken file goes into the to-install folder computed from the data folder,
                // which has to be created first.
                var queued = Path.Combine(TepObjectUtilities.GetPackagesToInstallFolderPathForVersion(definition.DataDir), "Broken.tsep");
                Directory.CreateDirectory(Path.GetDirectoryName(queued));
                File.WriteAllText(queued, "not a package");

                // The move keeps the file name and its contents; the assertions read the same text
                // back from the invalid-files folder.
                TepObjectUtilities.MovePackageToInvalidTsepFilesFolder(definition.DataDir, queued);

                Assert.False(File.Exists(queued));
                Assert.Equal("not a package", File.ReadAllText(Path.Combine(TepObjectUtilities.GetInvalidTsepFileFolderPathForVersion(definition.DataDir), "Broken.tsep")));
            }
        }

        [Fact]
        public void StoredMessagesAreReadOnce()
        {
            using (var definition = new TestDefinition())
            {
                var messages = new TepStoredMessageHandler(definition.DataDir);
                Assert.Null(messages.GetAllMessages());

                // Three writes, two of which differ only in case, yet only two messages come back,
                // so duplicates are merged regardless of case, and a line break inside a message
                // is kept.
                messages.WriteMessageToFile("First line\nsecond line");
                messages.WriteMessageToFile("Same message");
                messages.WriteMessageToFile("same message");

                var read = messages.GetAllMessages();
                Assert.Equal(2, read.Count);
                Assert.Contains("First line\nsecond line", read);
                Assert.Contains(read, message => string.Equals(message, "Same message", StringComparison.OrdinalIgnoreCase));
                // Reading deletes the saved message files, so a second read returns null again, as
                // it did before anything was written.
                Assert.Empty(Directory.GetFiles(TepObjectUtilities.GetSavedMessagesPathForVersion(definition.DataDir)));
                Assert.Null(messages.GetAllMessages());
            }
        }
    }
}
