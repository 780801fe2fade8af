/*
 * Reverses a package installation from its uninstall record: it reads the XML list of installed
 * files and folders, deletes the files, removes the now-empty folders in reverse recorded order,
 * and finally deletes the uninstall record folder. UninstallProduct drives this order, and each
 * stage runs only if the previous one succeeded, because the tracker built while reading is what
 * the later stages walk. Shared files are deleted only when their shared count allows, and their
 * counter is decremented; backups from an upgrade are left in place and only logged.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
	public class TepUninstaller
	{
		private const string ExeFileExtension = ".exe";
		private const string ConfigFileExtension = ".config";
		private const string ExeConfigFileExtension = ".exe.config";

		/// <summary>
		/// Both are set per UninstallProduct call; the tracker stays null until
		/// ReadFilesAndFoldersUninstallRecord creates it, so the file and folder stages must run
		/// after it.
		/// </summary>
		private string uninstallFolder;
		private TepInstalledFileTracker installedFilesTracker;

		public static void RemoveUninstallFlagFileFromFolder(string uninstallFolder)
		{
			try
			{
				// File.Delete does not fail on an absent file; other failures are logged, not
				// thrown.
				File.Delete(Path.Combine(uninstallFolder, TepObjectConstants.UninstallFlagFileName));
			}
			catch (Exception e)
			{
				Logger.Instance.WriteErrorMessageToLog("Error - Failed to remove uninstall flag file from folder:", uninstallFolder);
				Logger.Instance.WriteExceptionToLog(e);
			}
		}

		public bool UninstallProduct(TepInstalledPackageRecord record)
		{
			if (record == null)
			{
				throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepUninstaller", "UninstallProduct", "record"));
			}

			GuidTracker.ReInitialize();
			this.uninstallFolder = record.UninstallFolder;
			// Short-circuits: a failed read skips all deletion, and a failed file stage leaves
			// folders and the record in place.
			if (!this.ReadFilesAndFoldersUninstallRecord() ||
				!this.UninstallFiles() ||
				!this.UninstallFolders())
			{
				return false;
			}

			// Failing to remove the record still leaves the product files removed, so it is logged
			// as non-fatal but reported as false.
			if (this.RemoveUninstallerRecords())
			{
				Logger.Instance.WriteMessageToLog("Uninstall completed without errors.");
				return true;
			}

			Logger.Instance.WriteErrorMessageToLog("Uninstall completed with non-fatal errors.");
			return false;
		}

		private static void DeleteAnyMacroRunTimeFiles(string installedFilePath)
		{
			var runTimeFiles = TepObjectUtilities.GetMacroRuntimeFilePaths(installedFilePath);
			if (runTimeFiles == null)
			{
				return;
			}

			foreach (var file in runTimeFiles)
			{
				if (File.Exists(file))
				{
					FileUtilities.DeleteFile(file);
				}
			}
		}

		private static bool UninstallFile(Tuple<string, string, string, bool> fileRecord)
		{
			var uninstallSuccess = true;
			var previousFilePath = fileRecord.Item1;
			var installedFilePath = fileRecord.Item2;
			var wasShared = fileRecord.Item4;
			// A backup counts only when its path is recorded and the file still exists on disk.
			var upgradeRestoreOccurred = !string.IsNullOrEmpty(previousFilePath) && File.Exists(previousFilePath);
			var installedFileDeleted = false;

			if (File.Exists(installedFilePath))
			{
				// Deletes only when the shared count can be read and is at most 1; a count of 3,
				// or an unreadable count, keeps the file and leaves success unchanged.
				if (TepObjectUtilities.GetSharedFileCount(installedFilePath, out var currentSharedFileCount) &&
					currentSharedFileCount <= 1)
				{
					installedFileDeleted = FileUtilities.DeleteFile(installedFilePath);
					// Macro runtime files of a deleted .cs file are removed too, without affecting
					// the result.
					if (installedFileDeleted && installedFilePath.EndsWith(TepObjectConstants.TeklaMacroFileExtension))
					{
						DeleteAnyMacroRunTimeFiles(installedFilePath);
					}

					uninstallSuccess &= installedFileDeleted;
				}

				// An executable's ".exe.config" is removed only with the executable, so an
				// executable kept as shared keeps its config.
				if (installedFileDeleted && Path.GetExtension(installedFilePath)
					.Equals(ExeFileExtension, StringComparison.InvariantCultureIgnoreCase))
				{
					// For "C:\x\app.exe" this gives "C:\x\app.exe.config".
					var configFileName = installedFilePath + ConfigFileExtension;
					if (File.Exists(configFileName))
					{
						FileUtilities.DeleteFile(configFileName);
					}
				}
			}

			// The backup is never copied back here; it is only logged, and not for .exe.config
			// files.
			if (upgradeRestoreOccurred && installedFileDeleted &&
				!installedFilePath.EndsWith(ExeConfigFileExtension, StringComparison.InvariantCultureIgnoreCase))
			{
				Logger.Instance.WriteMessageToLog(
					string.Format("File {0} has been deleted but a backup exists which may be manually restored if required.", installedFilePath));
				Logger.Instance.WriteMessageToLog("Backup file is: " + previousFilePath);
			}

			// The shared counter is decremented even when the file was kept or already missing,
			// and a failed decrement fails this file.
			if (wasShared)
			{
				uninstallSuccess &= TepObjectUtilities.DecrementSharedFileCounter(installedFilePath);
			}

			return uninstallSuccess;
		}

		private bool RemoveUninstallerRecords()
		{
			// Deletes the whole uninstall folder, including the record file just read.
			if (FileUtilities.DeleteFilesAndFoldersRecursively(this.uninstallFolder))
			{
				Logger.Instance.WriteMessageToLog("Removed uninstall records.");
				return true;
			}

			Logger.Instance.WriteErrorMessageToLog("Error - Encountered error(s) when removing uninstall records.");
			return false;
		}

		private bool UninstallFiles()
		{
			if (this.installedFilesTracker.FileList.Count == 0)
			{
				Logger.Instance.WriteMessageToLog("No files to uninstall.");
				return true;
			}

			var success = true;
			// Every record is attempted even after a failure; the stage result is false if any
			// file failed.
			foreach (var fileRecord in this.installedFilesTracker.FileList)
			{
				success &= UninstallFile(fileRecord);
			}

			if (success)
			{
				Logger.Instance.WriteMessageToLog("All previously installed files have been removed.");
			}
			else
			{
				Logger.Instance.WriteErrorMessageToLog("Error uninstalling previously installed files.");
			}

			return success;
		}

		private bool UninstallFolders()
		{
			if (this.installedFilesTracker.FolderList.Count == 0)
			{
				Logger.Instance.WriteMessageToLog("No folders to uninstall.");
				return true;
			}

			// Crucial that the folders are removed in the reverse order.
			var reverseFolderOrder = this.installedFilesTracker.FolderList.AsEnumerable().Reverse();
			try
			{
				// Reversed order deletes a subfolder recorded after its parent first, so the
				// parent can be empty when its turn comes instead of being skipped.
				foreach (var installedFolder in reverseFolderOrder)
				{
					if (!Directory.Exists(installedFolder))
					{
						continue;
					}

					Logger.Instance.WriteMessageToLog("Trying to delete folder:", installedFolder);
					var folderFiles = Directory.GetFiles(installedFolder);
					// A remaining file or subfolder keeps the folder without failing the stage;
					// only an exception fails it and stops the remaining folders.
					if (Directory.GetDirectories(installedFolder).Any() || folderFiles.Any())
					{
						Logger.Instance.WriteMessageToLog("Folder is not empty so skipping deletion.");
						continue;
					}

					Directory.Delete(installedFolder);
					Logger.Instance.WriteMessageToLog("Folder deleted.");
				}

				return true;
			}
			catch (Exception e)
			{
				Logger.Instance.WriteErrorMessageToLog("Error encountered when uninstalling folders.");
				Logger.Instance.WriteExceptionToLog(e);
			}

			return false;
		}

		private bool ReadFilesAndFoldersUninstallRecord()
		{
			Logger.Instance.WriteMessageToLog("Reading installed files records from original installation.");
			// The record is expected at "<uninstallFolder>\UninstallRecord\InstalledFiles.xml".
			var recordFilePath = Path.Combine(this.uninstallFolder, TepObjectConstants.UninstallRecordFolderName, TepObjectConstants.UninstallRecordFileName);
			if (!File.Exists(recordFilePath))
			{
				Logger.Instance.WriteErrorMessageToLog("Error - Unable to find installed files record:", recordFilePath);
				return false;
			}

			try
			{
				using (var fileReader = File.Open(recordFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					var xmlDoc = new XmlDocument();
					xmlDoc.Load(fileReader);
					// Selected from the document node, this matches only a root element with this
					// name.
					var recordElement = xmlDoc.SelectSingleNode("TEP_Installed_File_Record");
					if (recordElement == null)
					{
						Logger.Instance.WriteErrorMessageToLog("Error - Unable to read TEP node in xml file:", recordFilePath);
						return false;
					}

					var record = TepProduct.CreateAndValidateProductFromXmlElement((XmlElement)recordElement.SelectSingleNode("Product"));
					// The tracker is created before the files and folders are read, because both
					// readers add into it.
					this.installedFilesTracker = new TepInstalledFileTracker(record);

					var filesElement = (XmlElement)recordElement.SelectSingleNode("InstalledFiles");
					var readFilesSuccess = true;
					var readFoldersSuccess = true;
					// A missing InstalledFiles or InstalledFolders section counts as success, so a
					// record with neither deletes nothing and succeeds.
					if (filesElement != null)
					{
						readFilesSuccess = this.ReadInstalledFiles(filesElement);
					}

					var foldersElement = (XmlElement)recordElement.SelectSingleNode("InstalledFolders");
					if (foldersElement != null)
					{
						readFoldersSuccess = this.ReadInstalledFolders(foldersElement);
					}

					return readFilesSuccess && readFoldersSuccess;
				}
			}
			catch (Exception e)
			{
				Logger.Instance.WriteExceptionToLog(e);
			}

			return false;
		}

		private bool ReadInstalledFiles(XmlNode fileElement)
		{
			var success = true;
			var fileRecords = fileElement.SelectNodes("File");
			if (fileRecords != null)
			{
				foreach (XmlElement fileRecord in fileRecords)
				{
					if (fileRecord == null)
					{
						continue;
					}

					var installedFilePath = FileUtilities.GetStringFromXml("InstalledFile", fileRecord);
					var checkSum = FileUtilities.GetStringFromXml("CheckSum", fileRecord);
					var previousFile = FileUtilities.GetStringFromXml("BackupFile", fileRecord);
					var wasShared = FileUtilities.GetStringFromXml("Shared", fileRecord);
					// An empty path fails the read but the record is still added, and the failed
					// read stops the whole uninstall before any file is deleted.
					if (string.IsNullOrEmpty(installedFilePath))
					{
						Logger.Instance.WriteErrorMessageToLog("Error - Invalid file path in File record.");
						success = false;
					}

					// Only a Shared value equal to "true" in any case, such as "True", marks the
					// file shared; a missing or other value means not shared.
					var isShared = !string.IsNullOrEmpty(wasShared) && wasShared.Equals("true", StringComparison.CurrentCultureIgnoreCase);
					this.installedFilesTracker.AddFileRecord(previousFile, installedFilePath, checkSum, isShared);
				}
			}

			return success;
		}

		private bool ReadInstalledFolders(XmlNode folderElement)
		{
			var success = true;
			var fileRecords = folderElement.SelectNodes("Folder");
			if (fileRecords != null)
			{
				foreach (XmlElement folderRecord in fileRecords)
				{
					if (folderRecord == null)
					{
						continue;
					}

					var installedFolderPath = FileUtilities.GetStringFromXml("InstalledFolder", folderRecord);
					// As with files, an empty folder path fails the read and so blocks the whole
					// uninstall.
					if (string.IsNullOrEmpty(installedFolderPath))
					{
						Logger.Instance.WriteErrorMessageToLog("Error - Invalid folder path in folder record.");
						success = false;
					}

					this.installedFilesTracker.AddFolderRecord(installedFolderPath);
				}
			}

			return success;
		}
	}
}
