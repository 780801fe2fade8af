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

		public static bool ShortcutExists(string shortcutName, string targetPath)
		{
			// Any path error is logged and reported as no shortcut rather than thrown.
			try
			{
				var folderInfo = new DirectoryInfo(targetPath);
				var shortcutInfo = new FileInfo(shortcutName);
				// The shortcut file is the folder path joined with the bare file name of
				// shortcutName plus ".lnk", so "apps\Tool" in "C:\Start" checks
				// "C:\Start\Tool.lnk".
				return File.Exists(Path.Combine(folderInfo.FullName, shortcutInfo.Name + ShortcutSuffix));
			}
			catch (Exception e)
			{
				Logger.Instance.WriteExceptionToLog(e);
			}

			return false;
		}

		/// <summary>
		/// Returns null when the element lacks an id, name or target file name, or when a directory
		/// reference fails TepPath.ValidData; callers must check for null.
		/// </summary>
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

		public bool IsValid()
		{
			// The non-short-circuit & evaluates all three checks; the target directory and working
			// directory are not required here.
			return !string.IsNullOrEmpty(this.name) &
				   !string.IsNullOrEmpty(this.locationDirectoryRefId) &
				   !string.IsNullOrEmpty(this.targetFilePathName);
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
