/*
 * A plain mutable record that pairs an installed version's name and TeklaVersion with its data and
 * bin directory paths. The constructor only copies its four arguments into settable properties,
 * without validation.
 */
namespace Tekla.Structures.ObreZa.Objects
{
    /// <summary>
    /// Holds information for an installed version of TS.
    /// </summary>
    public class InstalledTeklaVersionRecord
    {
        public InstalledTeklaVersionRecord(string name, TeklaVersion version, string dataDir, string binDir)
        {
            Name = name;
            TeklaVersion = version;
            DataDirectory = dataDir;
            BinDirectory = binDir;
        }

        public string Name { get; set; }

        public TeklaVersion TeklaVersion { get; set; }

        public string DataDirectory { get; set; }

        public string BinDirectory { get; set; }
    }
}
