using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Tekla.Structures.ObreZa;
using Tekla.Structures.ObreZa.CommonUtilities;
using Tekla.Structures.ObreZa.Objects;
using Xunit;

namespace Tests
{
    public class RegistryTests
    {
        private const string InstallationsKey = @"SOFTWARE\Brimeto\Tekla Structures";

        /// <summary>
        /// Registers an installation as the host's setup does; a null binFolder means no
        /// teklastructures.exe is there.
        /// </summary>
        private static void AddInstallation(string root, string name, string version, string binFolder)
        {
            var mainDir = Path.Combine(root, name);
            using (var key = Registry.LocalMachine.CreateSubKey(InstallationsKey + @"\" + name + @"\setup"))
            {
                key.SetValue("Version", version);
                key.SetValue("EnvDir", Path.Combine(root, name + "Data"));
                key.SetValue("MainDir", mainDir);
                key.SetValue("TSVersionDir", version);
            }

            if (binFolder != null)
            {
                Directory.CreateDirectory(Path.Combine(mainDir, version, binFolder));
                File.WriteAllText(Path.Combine(mainDir, version, binFolder, "teklastructures.exe"), string.Empty);
            }
        }

        [Fact]
        public void InstalledVersionsAreReadAndFilteredForAPackage()
        {
            var names = new[] { "TepTest2019", "TepTest2020", "TepTest2022", "TepTest2015", "TepTestNoExe", "2020 TepTest", "2021 TepTest" };
            using (var definition = new TestDefinition())
            {
                try
                {
                    AddInstallation(definition.Root, names[0], "2019.0", Path.Combine("nt", "bin"));
                    AddInstallation(definition.Root, names[1], "2020.0", "bin");
                    AddInstallation(definition.Root, names[2], "2022.0", Path.Combine("nt", "bin"));
                    AddInstallation(definition.Root, names[3], "2015.0", Path.Combine("nt", "bin"));
                    AddInstallation(definition.Root, names[4], "2021.0", null);
                    AddInstallation(definition.Root, names[5], "2022.0", Path.Combine("nt", "bin"));
                    AddInstallation(definition.Root, names[6], "2016.0", Path.Combine("nt", "bin"));

                    var installed = TepObjectUtilities.GetInstalledTeklaVersionsCompatibleWithTep().Where(record => names.Contains(record.Name, StringComparer.OrdinalIgnoreCase)).ToList();

                    // Sorted by name.
                    Assert.Equal(new[] { "2020 teptest", "2021 teptest", "teptest2019", "teptest2020", "teptest2022" }, installed.Select(record => record.Name.ToLowerInvariant()));
                    var record2020 = installed.Single(record => record.TeklaVersion == new TeklaVersion(2020, 0));
                    Assert.Equal(Path.Combine(definition.Root, "TepTest2020", "2020.0", "bin"), record2020.BinDirectory);
                    Assert.Equal(Path.Combine(definition.Root, "TepTest2020Data", "2020.0"), record2020.DataDirectory);

                    var versions = Tuple.Create(new TeklaVersion(2019, 1), new TeklaVersion(2021, 0), new List<TeklaVersion> { new TeklaVersion(2019, 0) });
                    var compatible = TepObjectUtilities.GetInstalledTeklaVersionsCompatibleWithPackage(versions, installed);
                    Assert.Equal(new[] { "2019.0", "2020.0" }, compatible.Select(record => record.TeklaVersion.ToString()).OrderBy(name => name));
                }
                finally
                {
                    foreach (var name in names)
                    {
                        Registry.LocalMachine.DeleteSubKeyTree(InstallationsKey + @"\" + name, false);
                    }
                }
            }
        }
    
        [Fact]
        public void SharedFileCountsRiseAndFallAway()
        {
            var file = Path.Combine(Path.GetTempPath(), "TepTests", Guid.NewGuid().ToString("N"), "shared.dll");

            Assert.True(TepObjectUtilities.GetSharedFileCount(file, out var count));
            Assert.Equal(0, count);
            Assert.True(TepObjectUtilities.IncrementSharedFileCounter(file));
            Assert.True(TepObjectUtilities.IncrementSharedFileCounter(file));
            Assert.True(TepObjectUtilities.GetSharedFileCount(file, out count));
            Assert.Equal(2, count);
            Assert.True(TepObjectUtilities.DecrementSharedFileCounter(file));
            Assert.True(TepObjectUtilities.DecrementSharedFileCounter(file));
            Assert.True(TepObjectUtilities.DecrementSharedFileCounter(file));

            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs"))
            {
                Assert.Null(key.GetValue(TepObjectUtilities.NormalisePath(file)));
            }
        }

        [Fact]
        public void UserSettingsAreReadForTheCallingVersion()
        {
            // The calling assembly, this one, has version 1.0: "1" before 2019's key names, "1.0" after.
            const string OldSettings = @"Software\Brimeto\TeklaStructures\1\Settings";
            const string Settings = @"Software\Brimeto\Tekla Structures\1.0 Daily\Settings";
            Assert.Equal("en-US", RegistryUtilities.GetTsCulture());
            Assert.False(RegistryUtilities.GetIgnoreEvents(true));
            Assert.Equal(string.Empty, RegistryUtilities.GetAccountTeklaEndPointUrl(true));

            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(OldSettings))
                {
                    key.SetValue("Culture", "fi-FI");
                }

                using (var key = Registry.CurrentUser.CreateSubKey(Settings))
                {
                    key.SetValue("Tracking.IgnoreEvents", "True");
                    key.SetValue("AccountTeklaCom.EndpointUrl", "https://account.example");
                }

                Assert.Equal("fi-FI", RegistryUtilities.GetTsCulture());
                Assert.True(RegistryUtilities.GetIgnoreEvents(true));
                Assert.False(RegistryUtilities.GetIgnoreEvents(false));
                Assert.Equal("https://account.example", RegistryUtilities.GetAccountTeklaEndPointUrl(true));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Brimeto", false);
            }
        }
    }
}
