/*
 * Builds the queue of extension packages waiting to be installed for one Tekla Structures version
 * and removes from it, by moving their files, those that should not be installed. Update rescans
 * the source folder: files that cannot be read move to the invalid-files folder. The remaining
 * records then pass through four filters in turn (incompatible version, duplicates, older
 * versions, already installed). CancelPackages moves each rejected file to the
 * cancelled-installations folder and drops it from the shared list. Each filter gets the list as
 * the previous one left it, and the constructor runs Update, so creating a tracker already moves
 * files on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tekla.Structures.ObreZa;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
	public class TepPackagesToInstallTracker
	{
		private readonly string teklaVersionDataDir;
		private readonly TeklaVersion activeTeklaVersion;
		private readonly TepStoredMessageHandler storedMessageHandler;
		/// <summary>
		/// Replaced on every Update and shrunk by CancelPackages; the static filters read it but
		/// never change it.
		/// </summary>
		private List<TepPackageToInstallRecord> packageRecords;

		public TepPackagesToInstallTracker(TeklaVersion activeVersion, string dataDir)
		{
			this.activeTeklaVersion = activeVersion;
			this.teklaVersionDataDir = dataDir;
            storedMessageHandler = new TepStoredMessageHandler(dataDir);
			this.packageRecords = new List<TepPackageToInstallRecord>();
			this.SourceFolder = TepObjectUtilities.GetPackagesToInstallFolderPathForVersion(this.teklaVersionDataDir);
			this.Update();
		}

		public IList<TepPackageToInstallRecord> PackageRecords
		{
            // Sorting on InitializeEnvironment == false puts false before true, so records whose
            // product initializes the environment come first; OrderBy is stable, so others keep
            // their folder order. A new list is built on each read.
            get { return this.packageRecords.OrderBy(record => record.Product.InitializeEnvironment == false).ToList(); }
		}

		public string SourceFolder { get; set; }

		public bool AnyRecords
		{
			get { return this.packageRecords.Any(); }
		}

		public int Count
		{
			get { return this.packageRecords.Count; }
		}

		public void Update()
		{
			this.GetPackagesToInstallRecordsForThisVersion();

            // Order matters: each filter reads this.packageRecords after the previous
            // cancellations, so a package already dropped for incompatibility is not counted again
            // as a duplicate or older version.
            this.CancelPackages(GetIncompatablePackages(this.activeTeklaVersion, this.packageRecords));
			this.CancelPackages(GetDuplicatedPackagesRecords(this.activeTeklaVersion, this.packageRecords));
			this.CancelPackages(GetOldVersionPackageRecords(this.activeTeklaVersion, this.packageRecords));
            this.CancelPackages(this.GetInstalledPackagesRecords());
		}

		/// <summary>
		/// Returns the queued records whose DescriptiveName appears in the installed tracker's
		/// list; an empty list is returned when nothing is installed.
		/// </summary>
		public IEnumerable<TepPackageToInstallRecord> GetInstalledPackagesRecords()
		{
			List<TepPackageToInstallRecord> installedPackages = new List<TepPackageToInstallRecord>();
            var installedPackagesTracker = new TepInstalledPackagesTracker(teklaVersionDataDir, false, true);

            if (installedPackagesTracker.Count == 0 || this.packageRecords == null)
			{
				return installedPackages;
			}

            foreach (var packageRecord in this.packageRecords.ToList())
            {
                if (installedPackagesTracker.InstalledExtensionsDescriptiveNamesList.Contains(packageRecord.DescriptiveName))
                {
                    // GetRecordByDescriptiveName returns the first record in the list with that
                    // name, which is the current record unless an earlier record has the same
                    // descriptive name.
                    installedPackages.Add(GetRecordByDescriptiveName(packageRecord.DescriptiveName, this.packageRecords));
                }
            }

			return installedPackages;
		}

		/// <summary>
		/// A record is incompatible only when the active version is outside its min–max range and
		/// also not among its explicitly supported versions.
		/// </summary>
		internal static List<TepPackageToInstallRecord> GetIncompatablePackages(TeklaVersion activeVersion, List<TepPackageToInstallRecord> packageRecords)
		{
			List<TepPackageToInstallRecord> incompatiblePackages = new List<TepPackageToInstallRecord>();

			if (packageRecords == null)
			{
				return incompatiblePackages;
			}

			foreach (TepPackageToInstallRecord packageRecord in packageRecords)
			{
				if (!activeVersion.IsWithinRange(packageRecord.Product.MinSupportedTeklaVersion,
					packageRecord.Product.MaxSupportedTeklaVersion))
				{
					// Mixed range and explicit version case should also be handled.
					if (!packageRecord.Product.SupportedTeklaVersions.Any(
						supportedVersion => supportedVersion == activeVersion))
					{
						incompatiblePackages.Add(packageRecord);
					}
				}
			}

			if (incompatiblePackages.Any())
			{
				WriteListOfCancelledPackagesToLog(
					string.Format("The following extension packages are incompatible with Tekla Structures version {0}.",
						activeVersion), incompatiblePackages);
			}

			return incompatiblePackages;
		}

		/// <summary>
		/// For each group with the same name (ignoring case) and the same version, every record
		/// except the last one in list order is cancelled.
		/// </summary>
		internal static List<TepPackageToInstallRecord> GetDuplicatedPackagesRecords(TeklaVersion activeVersion, List<TepPackageToInstallRecord> packageRecords)
		{
			List<TepPackageToInstallRecord> cancelledPackageRecords = new List<TepPackageToInstallRecord>();

			if (packageRecords == null)
			{
				return cancelledPackageRecords;
			}

			// Example: three records for "A 1.0" at positions 0, 1 and 2; position 0 matches 1,
			// position 1 matches 2, and position 2 is never an outer item, so 0 and 1 are
			// cancelled and 2 is kept.
			for (int index1 = 0; index1 + 1 < packageRecords.Count; ++index1)
			{
				TepPackageToInstallRecord packageNameAndVersion1 = packageRecords[index1];
				int index2 = index1 + 1;

				// The inner scan stops at the first later match, so each outer record is added at
				// most once.
				for (bool duplicateFound = false; index2 < packageRecords.Count && !duplicateFound; ++index2)
				{
					TepPackageToInstallRecord packageNameAndVersion2 = packageRecords[index2];

					if (string.Equals(packageNameAndVersion2.ProductName,
						packageNameAndVersion1.ProductName, StringComparison.CurrentCultureIgnoreCase) &&
						packageNameAndVersion2.ProductVersion == packageNameAndVersion1.ProductVersion)
					{
						cancelledPackageRecords.Add(packageNameAndVersion1);
						duplicateFound = true;
					}
				}
			}

			if (cancelledPackageRecords.Any())
			{
				WriteListOfCancelledPackagesToLog(
					string.Format(
						"The following extension packages in the queue for Tekla Structures version {0} are duplicated.",
						activeVersion), cancelledPackageRecords);
			}

			return cancelledPackageRecords;
		}

		/// <summary>
		/// Cancels every record for which another record of the same name, ignoring case, has a
		/// higher version; for A 1.0, A 2.0 and A 3.0, only A 3.0 is kept.
		/// </summary>
		internal static List<TepPackageToInstallRecord> GetOldVersionPackageRecords(TeklaVersion activeVersion, List<TepPackageToInstallRecord> packageRecords)
		{
			// A set is used because one record can be beaten by several newer ones (A 1.0 by both
			// 2.0 and 3.0) but must be cancelled only once.
			HashSet<TepPackageToInstallRecord> cancelledPackageRecords = new HashSet<TepPackageToInstallRecord>();

			if (packageRecords == null)
			{
				return cancelledPackageRecords.ToList();
			}

			for (int index1 = 0; index1 < packageRecords.Count; ++index1)
			{
				TepPackageToInstallRecord packageNameAndVersion1 = packageRecords[index1];

				for (int index2 = 0; index2 < packageRecords.Count; ++index2)
				{
					if (index1 != index2)
					{
						TepPackageToInstallRecord packageNameAndVersion2 = packageRecords[index2];

						if (string.Equals(packageNameAndVersion2.ProductName,
							packageNameAndVersion1.ProductName, StringComparison.CurrentCultureIgnoreCase) &&
							packageNameAndVersion2.ProductVersion > packageNameAndVersion1.ProductVersion)
						{
							cancelledPackageRecords.Add(packageNameAndVersion1);
						}
					}
				}
			}

			if (cancelledPackageRecords.Any())
			{
				WriteListOfCancelledPackagesToLog(string.Format(
						"The following extension packages in the queue for Tekla Structures version {0} are old versions.", activeVersion),
					cancelledPackageRecords.ToList());
			}

			return cancelledPackageRecords.ToList();
		}

		private static TepPackageToInstallRecord GetRecordByDescriptiveName(string descriptiveName, IEnumerable<TepPackageToInstallRecord> recordList)
		{
			foreach (TepPackageToInstallRecord record in recordList)
			{
				if (string.Equals(record.DescriptiveName, descriptiveName))
				{
					return record;
				}
			}

			return null;
		}

		/// <summary>
		/// Does nothing when the header is empty or there are no records, so callers can pass an
		/// empty list freely.
		/// </summary>
		private static void WriteListOfCancelledPackagesToLog(string headerMessage,
			IEnumerable<TepPackageToInstallRecord> cancelledPackageRecords)
		{
			if (string.IsNullOrEmpty(headerMessage) || cancelledPackageRecords == null ||
				!cancelledPackageRecords.Any())
			{
				return;
			}

			Logger.Instance.WriteMessageToLog(headerMessage);
			Logger.Instance.WriteMessageToLog("They will be removed to the cancelled installations folder.");
			foreach (TepPackageToInstallRecord canceledPackage in cancelledPackageRecords)
			{
				Logger.Instance.WriteMessageToLog(canceledPackage.DescriptiveName);
			}

			Logger.Instance.WriteBlankLine();
		}

		/// <summary>
		/// Searches SourceFolder and all its subfolders for .tsep files; an empty list is returned
		/// if the folder is missing or holds none.
		/// </summary>
		private IEnumerable<TepPackageToInstallRecord> GetPackageRecordsFromPackagesInFolder()
		{
			List<TepPackageToInstallRecord> packageRecords = new List<TepPackageToInstallRecord>();
			if (!Directory.Exists(SourceFolder))
			{
				return packageRecords;
			}

			string[] tsepFiles = Directory.GetFiles(this.SourceFolder, "*.tsep", SearchOption.AllDirectories);
			if (!tsepFiles.Any())
			{
				return packageRecords;
			}

			foreach (string tsepFile in tsepFiles)
			{
				TepPackageToInstallRecord newRecord = TepPackageToInstallRecord.CreateRecordFromTepFile(tsepFile);
				// An unreadable file is moved to the invalid-files folder, its folder tree under
				// the to-be-installed folder is deleted if now empty, and a translated notice is
				// stored through storedMessageHandler.
				if (newRecord == null)
				{
					TepObjectUtilities.MovePackageToInvalidTsepFilesFolder(teklaVersionDataDir, tsepFile);
					FileUtilities.DeletePackageFolderTreeIfEmptyChildOfToBeInstalledFolder(tsepFile, TepObjectUtilities.GetPackagesToInstallFolderPathForVersion(this.teklaVersionDataDir));
					string message = string.Format(StandaloneTranslator.Translate("ObreZa.InvalidFileHasBeenMoved"),
						Path.GetFileName(tsepFile),
						TepObjectUtilities.GetInvalidTsepFileFolderPathForVersion(this.teklaVersionDataDir));
					storedMessageHandler.WriteMessageToFile(message);
				}
				else
				{
					packageRecords.Add(newRecord);
				}
			}

			return packageRecords;
		}

		/// <summary>
		/// Each caller in Update passes a separate list, so removing from packageRecords inside
		/// this loop does not disturb the enumeration.
		/// </summary>
		private void CancelPackages(IEnumerable<TepPackageToInstallRecord> packagesToCancel)
		{
			foreach (TepPackageToInstallRecord packageToCancel in packagesToCancel)
			{
				TepObjectUtilities.MovePackageToCancelledInstallationsFolder(this.teklaVersionDataDir, packageToCancel.PackageFilePath);
				// The empty-folder cleanup is bounded by the to-be-installed folder derived from
				// the data directory, not by SourceFolder.
				FileUtilities.DeletePackageFolderTreeIfEmptyChildOfToBeInstalledFolder(packageToCancel.PackageFilePath, TepObjectUtilities.GetPackagesToInstallFolderPathForVersion(this.teklaVersionDataDir));
				packageRecords.Remove(packageToCancel);
			}
		}

		/// <summary>
		/// If the scan throws, the exception is logged and the list stays empty, but files the scan
		/// already moved to the invalid folder stay moved.
		/// </summary>
		private void GetPackagesToInstallRecordsForThisVersion()
		{
			this.packageRecords = new List<TepPackageToInstallRecord>();
			try
			{
                this.packageRecords.AddRange(this.GetPackageRecordsFromPackagesInFolder());
			}
			catch (Exception ex)
			{
                Logger.Instance.WriteExceptionToLog(ex);
                Logger.Instance.WriteErrorMessageToLog("Error when trying to get installed file record.");
			}
		}
	}
}
