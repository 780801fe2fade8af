namespace Tekla.Structures.ObreZa.Objects
{
	using System;
	using Tekla.Structures.ObreZa.CommonUtilities;

	/// <summary>
	/// Defines the reference object to an empty folder to be unpacked from the Tek archive
	/// </summary>
	internal class TepEmptyFolderRef : TepComponentElementReference
	{
		/// <summary>
		/// Constructor which takes the id of the referenced empty folder
		/// </summary>
		/// <param name="objectId">The ID</param>
		public TepEmptyFolderRef(string objectId)
		  : base(objectId)
		{
		}

		/// <summary>
		/// Installs the folder, if it has not already been installed
		/// </summary>
		/// <param name="unpacker">The unpacker object contains the installation definition and temp folder for the installation</param>
		/// <returns>True if success</returns>
		public override bool Install(TepInstaller unpacker)
		{
			if (unpacker == null)
			{
				throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepEmptyFolderRef", "Install", "unpacker"));
			}

			TepEmptyFolder emptyFolder = unpacker.InstallationDefinition.FolderDictionary.GetFolder(this.ReferencedObjectId);

			// A reference to an id missing from the folder dictionary is not logged here and
			// simply makes the install fail.
			if (emptyFolder != null)
			{
				return emptyFolder.Install(unpacker);
			}

			return false;
		}
	}
}
