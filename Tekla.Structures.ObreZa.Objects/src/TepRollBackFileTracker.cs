/*
 * Collects backup path, target path and access control triples, and on rollback copies each backup
 * back over its target with that access control.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
	public class TepRollBackFileTracker
	{
		// Item1 => backup path, Item2 => target path
		private List<Tuple<string, string, FileSecurity>> backedUpFiles = new List<Tuple<string, string, FileSecurity>>();

		public void Add(string backupFilePath, string targetFilePath, FileSecurity accessControl)
		{
			var rollBackData = new Tuple<string, string, FileSecurity>(backupFilePath, targetFilePath, accessControl);

			if (this.backedUpFiles == null)
			{
				this.backedUpFiles = new List<Tuple<string, string, FileSecurity>>();
			}

			this.backedUpFiles.Add(rollBackData);
		}

		public bool RollBackFiles()
		{
			var rollBackResult = true;

			// Keeps going after a failed copy, so every file is attempted and the result is false
			// if any copy failed.
			foreach (var backedUpFile in this.backedUpFiles)
			{
				rollBackResult &= FileUtilities.CopyFile(backedUpFile.Item1, backedUpFile.Item2, backedUpFile.Item3);
			}

			return rollBackResult;
		}
	}
}
