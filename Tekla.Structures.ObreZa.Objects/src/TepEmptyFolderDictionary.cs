namespace Tekla.Structures.ObreZa.Objects
{
	using System;
	using System.Collections.Generic;
	using Tekla.Structures.ObreZa.CommonUtilities;

	/// <summary>
	/// Defines a collection of empty folders objects to be unpacked from the Tek archive
	/// </summary>
	public class TepEmptyFolderDictionary
	{
		private readonly Dictionary<string, TepEmptyFolder> folderDictionary = new Dictionary<string, TepEmptyFolder>();

		/// <summary>
		/// Adds a new folder to the dictionary
		/// </summary>
		/// <param name="newFolder">The new folder.</param>
		/// <returns>Success or failure</returns>
		public bool Add(TepEmptyFolder newFolder)
		{
			if (newFolder == null)
			{
				throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepEmptyFolderDictionary", "Add", "newFolder"));
			}

			// Ids must be unique across the definition; a duplicate is logged and refused, and the
			// folder registered first is kept.
			if (this.folderDictionary.ContainsKey(newFolder.ObjectId))
			{
				Logger.Instance.WriteErrorMessageToLog("Error - Duplicated folder Id in xml file:", newFolder.ObjectId);
				return false;
			}

			this.folderDictionary.Add(newFolder.ObjectId, newFolder);
			return true;
		}

		/// <summary>
		/// Gets folder for the given id 
		/// </summary>
		/// <param name="id">unique folder id</param>
		/// <returns>null if this folder doesn't exist in the definition, or the folder object</returns>
		public TepEmptyFolder GetFolder(string id)
		{
			TepEmptyFolder folder;
			// An unknown id gives null rather than an exception; a null id would still throw from
			// the dictionary lookup.
			if (!this.folderDictionary.TryGetValue(id, out folder))
			{
				return null;
			}

			return folder;
		}

		/// <summary>
		/// Checks if the id of this folder is already in the dictionary
		/// </summary>
		/// <param name="folder">Folder to be checked</param>
		/// <returns>True if folder is already in the dictionary, otherwise false</returns>
		public bool ContainsObjectWithSameId(TepEmptyFolder folder)
		{
			if (folder == null)
			{
				throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepEmptyFolderDictionary", "ContainsObjectWithSameId", "folder"));
			}

			// The field is readonly and initialised at declaration, so the null test never fails;
			// only the id is compared, never the folder contents.
			return this.folderDictionary != null && this.folderDictionary.ContainsKey(folder.ObjectId);
		}
	}
}
