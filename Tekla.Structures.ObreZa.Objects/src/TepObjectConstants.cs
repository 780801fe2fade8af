/*
 * Holds shared string constants for package files, registry keys, folder names and the default
 * supported version range; public ones are visible outside the assembly while internal ones stay
 * inside it.
 */
namespace Tekla.Structures.ObreZa.Objects
{
	public static class TepObjectConstants
	{
		public const string TepNodeLabelInXmlFile = "TEP";
		public const string PackageFileExtension = "tsep";
		/// <summary>
		/// Follows the file dialog filter format of a label, a pipe, then the pattern, giving "TSEP
		/// Files (.tsep)|*.tsep".
		/// </summary>
		public const string PackageFileFilter = "TSEP Files (." + PackageFileExtension + ")|*." + PackageFileExtension;

		internal const string ManifestFileName = "Manifest.xml";
		internal const string IconFileName = "Icon.png";
		/// <summary>
		/// Name of the flag file that TepUninstaller.RemoveUninstallFlagFileFromFolder deletes from
		/// an uninstall folder.
		/// </summary>
		public const string UninstallFlagFileName = "RemoveExtensionOnStartup";
		internal const string LogFolderName = "TSEP Logs";
		internal const string SavedMessageFolderName = "Stored messages";

		internal const string TsKeyPathPre2019 = @"SOFTWARE\\Tekla\\Structures\\";
		internal const string TsKeyPath2019AndLater = @"SOFTWARE\\Brimeto\\Tekla Structures\\";
		internal const string SetupPath = @"\\setup";
		internal const string TeklaStructuresAppName = "teklastructures.exe";

		internal const string UninstallRecordFolderName = "UninstallRecord";
		internal const string UninstallRecordFileName = "InstalledFiles.xml";
		internal const string SharedDllsRegKey = @"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\SharedDLLs";

		/// <summary>
		/// Default lower and upper bounds of the supported version range, paired with the two keys
		/// below.
		/// </summary>
		internal const string DefaultMinSupportedVersion = "2016.0";
		internal const string DefaultMaxSupportedVersion = "2099.1";
		internal const string MinVersionKey = "MinTeklaVersion";
		internal const string MaxVersionKey = "MaxTeklaVersion";

		internal const string TepTempFolderName = "Tekla_TEP";
		internal const string TeklaMacroFileExtension = ".cs";
		internal const string WorkTsepRegistryKey = "Work_TSEP";

		public const string ValidationTargetVersion = "5.0";

		public const string ValidationTargetVersionDataDir = @"l:\teklastructures\teptest";
	}
}
