/*
 * Builds a program shortcut from a manifest XML element and, at install time, resolves its
 * directory references, writes a binary shell link file and records it with the installer's file
 * tracker. CreateFromXmlElement gives null rather than throwing when attributes are bad, so
 * callers must check the result. Install resolves paths through the installer's path handler,
 * creates the location folder tree when needed, then calls WriteShellLink. ShortcutExists looks
 * for an existing link by joining a folder with a name plus the .lnk suffix.
 */
using System;
using System.IO;
using System.Xml;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
	public class TepProgramShortcut : TepComponentElement
	{
		private const string ShortcutSuffix = ".lnk";
		private readonly string name;
		/// <summary>
		/// Directory reference ids, turned into real paths only at install time; the target and
		/// working directory ids may be empty.
		/// </summary>
		private readonly string locationDirectoryRefId;
		private readonly string targetDirectoryRefId;
		private readonly string targetFilePathName;
		private readonly string workingDirectoryRefId;

		private TepProgramShortcut(
			string objectId,
			string name,
			string location,
			string targetDirectory,
			string targetFilePath,
			string workingDirectory)
			: base(objectId)
		{
			this.name = name;
			this.locationDirectoryRefId = location;
			this.targetDirectoryRefId = targetDirectory;
			this.targetFilePathName = targetFilePath;
			this.workingDirectoryRefId = workingDirectory;
		}

		/// <summary>
		/// Only the file-name part of shortcutName is used, so "a\b\Tool" and "Tool" both look for
		/// "&lt;targetPath&gt;\Tool.lnk"; any exception from the path APIs is logged and yields
		/// false.
		/// </summary>
		public static bool ShortcutExists(string shortcutName, string targetPath)
		{
			try
			{
				var folderInfo = new DirectoryInfo(targetPath);
				var shortcutInfo = new FileInfo(shortcutName);
				return File.Exists(Path.Combine(folderInfo.FullName, shortcutInfo.Name + ShortcutSuffix));
			}
			catch (Exception e)
			{
				Logger.Instance.WriteExceptionToLog(e);
			}

			return false;
		}

		public static TepProgramShortcut CreateFromXmlElement(XmlElement element)
		{
			if (element == null)
			{
				throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepProgramShortcut", "CreateFromXmlElement", "element"));
			}

			var objectId = element.GetAttribute("Id");
			var name = element.GetAttribute("Name");
			var location = element.GetAttribute("LocationDirectoryRef");
			var targetDirectory = element.GetAttribute("TargetDirectoryRef");
			var targetFileName = element.GetAttribute("TargetFileName");
			var workingDirectory = element.GetAttribute("WorkingDirectoryRef");

			// GetAttribute gives an empty string for a missing attribute, so a missing Id, Name or
			// TargetFileName, or a directory reference failing TepPath.ValidData, makes this
			// return null.
			return !ValidateData(objectId, name, location, targetDirectory, targetFileName, workingDirectory)
					   ? null
					   : new TepProgramShortcut(
				objectId,
				name,
				location,
				targetDirectory,
				targetFileName,
				workingDirectory);
		}

		/// <summary>
		/// Resolves the folders, writes "&lt;location&gt;\&lt;Name&gt;.lnk" and records it so the
		/// uninstall removes it. An unresolvable path or an exception is logged and gives false.
		/// </summary>
		public override bool Install(TepInstaller unpacker)
		{
			if (unpacker == null)
			{
				throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepProgramShortcut", "Install", "unpacker"));
			}

			try
			{
				var pathsHandler = unpacker.InstallationDefinition.TargetPathsHandler;
				string location = pathsHandler.GetResolvedPath(this.locationDirectoryRefId);
				// Empty target or working directory ids skip resolution and become empty strings;
				// a null from resolution ends the install below.
				string targetDirectory = string.IsNullOrEmpty(this.targetDirectoryRefId) ? string.Empty : pathsHandler.GetResolvedPath(this.targetDirectoryRefId);
				string workingDirectory = string.IsNullOrEmpty(this.workingDirectoryRefId) ? string.Empty : pathsHandler.GetResolvedPath(this.workingDirectoryRefId);
				if (location == null || targetDirectory == null || workingDirectory == null)
				{
					Logger.Instance.WriteErrorMessageToLog("Error - unable to resolve the paths of shortcut with id:", this.ObjectId);
					return false;
				}

				// A folder tree that cannot be created returns false before any file is written.
				if (!Directory.Exists(location) && !TepObjectUtilities.CreateFolderTree(unpacker, location))
				{
					return false;
				}

				string shortcutPath = Path.Combine(location, this.name + ShortcutSuffix);
				Logger.Instance.WriteMessageToLog("Creating shortcut:", shortcutPath);
				// With an empty targetDirectory, Path.Combine("", "app.exe") gives just "app.exe"
				// as the link target.
				WriteShellLink(shortcutPath, Path.Combine(targetDirectory, this.targetFilePathName), workingDirectory);
				// The link is recorded with no backup path and as not shared, plus its checksum
				// taken after writing.
				unpacker.InstalledFileTracker.AddFileRecord(null, shortcutPath, FileUtilities.GetCheckSum(shortcutPath), false);
				return true;
			}
			catch (Exception exception)
			{
				Logger.Instance.WriteExceptionToLog(exception);
			}

			return false;
		}

		public bool IsValid()
		{
			// Uses the non-short-circuit & so all three checks run; directory references are not
			// checked here.
			return !string.IsNullOrEmpty(this.name) &
				   !string.IsNullOrEmpty(this.locationDirectoryRefId) &
				   !string.IsNullOrEmpty(this.targetFilePathName);
		}

		/// <summary>
		/// Writes a Windows shell link ([MS-SHLLINK]): the 76-byte header, a LinkInfo with a local
		/// base path, the working directory when there is one, then the terminal block.
		/// </summary>
		private static void WriteShellLink(string shortcutPath, string targetPath, string workingDirectory)
		{
			const int HasLinkInfo = 0x2, HasWorkingDir = 0x10, IsUnicode = 0x80, LinkInfoHeaderSize = 0x1C, VolumeIdSize = 0x11;
			// The trailing NUL terminates the base path, and its byte length feeds the LinkInfo
			// offsets below.
			byte[] basePath = System.Text.Encoding.Default.GetBytes(targetPath + "\0");
			using (var writer = new BinaryWriter(File.Create(shortcutPath)))
			{
				// BinaryWriter.Write(int) emits four little-endian bytes, so this is the
				// HeaderSize field, followed by the 16-byte link CLSID.
				writer.Write(0x4C);
				writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
				// The working-directory flag is set only when the working directory string is
				// written below, keeping flags and data in step.
				writer.Write(HasLinkInfo | IsUnicode | (workingDirectory.Length > 0 ? HasWorkingDir : 0));
				// File attributes, three file times, file size and icon index stay zero.
				writer.Write(new byte[40]);
				writer.Write(1); // ShowCommand: SW_SHOWNORMAL
				writer.Write(new byte[12]); // HotKey and the reserved fields

				// LinkInfo size counts header, VolumeID, base path and the one-byte suffix; for
				// "C:\a.exe" (8 chars plus NUL, 9 bytes) it is 28 + 17 + 9 + 1 = 55.
				writer.Write(LinkInfoHeaderSize + VolumeIdSize + basePath.Length + 1);
				writer.Write(LinkInfoHeaderSize);
				writer.Write(1); // VolumeIDAndLocalBasePath
				writer.Write(LinkInfoHeaderSize);
				writer.Write(LinkInfoHeaderSize + VolumeIdSize);
				writer.Write(0); // no CommonNetworkRelativeLink
				writer.Write(LinkInfoHeaderSize + VolumeIdSize + basePath.Length);
				writer.Write(VolumeIdSize);
				writer.Write(3); // DRIVE_FIXED
				writer.Write(0); // drive serial number
				writer.Write(0x10); // the empty volume label follows the VolumeID fields
				writer.Write((byte)0);
				writer.Write(basePath);
				writer.Write((byte)0); // empty common path suffix

				if (workingDirectory.Length > 0)
				{
					// The length is a character count, not a byte count, followed by UTF-16 text
					// with no terminator.
					writer.Write((short)workingDirectory.Length);
					writer.Write(System.Text.Encoding.Unicode.GetBytes(workingDirectory));
				}

				writer.Write(0); // terminal block
			}
		}

		private static
			bool ValidateData(string id, string name, string location, string targetDirectory, string targetFileName, string workingDirectory)
		{
			return !string.IsNullOrEmpty(id)
				   && !string.IsNullOrEmpty(name)
				   && !string.IsNullOrEmpty(targetFileName)
				   && TepPath.ValidData(location)
				   && TepPath.ValidData(targetDirectory)
				   && TepPath.ValidData(workingDirectory);
		}
	}
}
