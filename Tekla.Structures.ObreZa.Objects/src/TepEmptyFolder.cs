namespace Tekla.Structures.ObreZa.Objects
{
	using System;
	using System.IO;
	using System.Xml;
	using Tekla.Structures.ObreZa.CommonUtilities;

	/// <summary>
	/// Defines an empty folder object to be unpacked from Tek archive
	/// </summary>
	public class TepEmptyFolder : TepObject, IComponentElement
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="TepEmptyFolder"/> class.
		/// </summary>
		/// <param name="objectId">Unique id</param>
		/// <param name="targetPath">Path inside TS folders to destination</param>
		internal TepEmptyFolder(string objectId, TepPath targetPath)
		  : base(objectId)
		{
			this.TargetPath = targetPath;
		}

		/// <summary>
		/// Gets or sets the target path in the TS folders to empty folder path
		/// </summary>
		private TepPath TargetPath { get; set; }

		/// <summary>
		/// Creates a empty folder from the XML element
		/// </summary>
		/// <param name="element">Xml element with folder attributes</param>
		/// <returns>New emty folder</returns>
		public static TepEmptyFolder CreateFromXmlElement(XmlElement element)
		{
			if (element == null)
			{
				// The message passed to the exception is whatever the logger returns after writing
				// the null-parameter error, so the failure is logged before it is thrown.
				throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepEmptyFolder", "CreateFromXmlElement", "element"));
			}

			string id = element.GetAttribute("Id");
			string path = element.GetAttribute("Target");

			// Invalid data yields null rather than an exception; every problem found is logged
			// first, so callers must check for null before adding the folder to a dictionary.
			if (!ValidateData(id, path))
			{
				return null;
			}

			return new TepEmptyFolder(id, new TepPath(path));
		}

		/// <summary>
		/// Resolves folder path and creates emty folder
		/// </summary>
		/// <param name="unpacker">Unpacker class</param>
		/// <returns>True if success</returns>
		public bool Install(TepInstaller unpacker)
		{
			if (unpacker == null)
			{
				throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepEmptyFolder", "Install", "unpacker"));
			}

			try
			{
				// The stored path is parameterised and is resolved only at install time; a null
				// result means it could not be resolved, and that is reported as a failed install.
				string resolvedTargetFolderPath = unpacker.InstallationDefinition.TargetPathsHandler.GetResolvedPath(this.TargetPath.ParameterisedPath);

				if (resolvedTargetFolderPath == null)
				{
					Logger.Instance.WriteErrorMessageToLog("Error - unable to get target path for empty folder with id:", this.ObjectId);
					return false;
				}

				// A folder inside an environment that was not installed is skipped, as files are,
				// and that counts as success.
				if (unpacker.EnvironmentsTracker.TargetFolderIsInMissingEnvironment(resolvedTargetFolderPath))
				{
					Logger.Instance.WriteMessageToLog(string.Format("Skipping installation of folder: {0} as this is a path inside an environment that has not been installed.", resolvedTargetFolderPath));
					Logger.Instance.WriteBlankLine();
					return true;
				}

				if (Directory.Exists(resolvedTargetFolderPath))
				{
					Logger.Instance.WriteMessageToLog("Target folder already exists.");

					// Add it to the FolderRecord so that it will be 
					// cleaned up along with any files in it
					unpacker.InstalledFileTracker.AddFolderRecord(resolvedTargetFolderPath);
					// A folder that already exists counts as success, so running the install again
					// does not fail.
					return true;
				}
				else
				{
					Logger.Instance.WriteMessageToLog("Target folder does not exist - trying to create:", resolvedTargetFolderPath);
					return TepObjectUtilities.CreateFolderTree(unpacker, resolvedTargetFolderPath);
				}
			}
			catch (Exception exception)
			{
				Logger.Instance.WriteExceptionToLog(exception);
			}

			// Reached only when an exception was caught and logged; any exception is turned into a
			// false result.
			return false;
		}

		/// <summary>
		/// Check that folder name and targetPath are not empty
		/// </summary>
		/// <param name="id">Unique id</param>
		/// <param name="targetPath">target path</param>
		/// <returns>True if all strings are valid, otherwise false</returns>
		internal static bool ValidateData(string id, string targetPath)
		{
			bool validData = true;

			if (string.IsNullOrEmpty(id))
			{
				Logger.Instance.WriteErrorMessageToLog("Error - TepEmptyFolder id must be defined.");
				validData = false;
			}

			if (string.IsNullOrEmpty(targetPath))
			{
				Logger.Instance.WriteErrorMessageToLog("Error - TepEmptyFolder path must be defined.");
				validData = false;
			}

			// Back slashes are required; a path with any forward slash is rejected, even when the
			// id is valid.
			if (targetPath != null && targetPath.Contains("/"))
			{
				Logger.Instance.WriteErrorMessageToLog("Error - TepEmptyFolder path must be not contain a forward slash '/' use back slashes only.");
				validData = false;
			}

			// All three checks always run, so one call logs every problem rather than stopping at
			// the first.
			return validData;
		}
	}
}
