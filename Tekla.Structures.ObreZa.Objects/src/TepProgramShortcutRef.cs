/*
 * Installs a shortcut by looking up the referenced id in the installer's shortcut dictionary; an
 * unknown id gives false without logging, otherwise the shortcut's own Install result is returned.
 */
using System;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
	public class TepProgramShortcutRef : TepComponentElementReference
	{
		public TepProgramShortcutRef(string objectId)
			: base(objectId)
		{
		}

		public override bool Install(TepInstaller unpacker)
		{
			if (unpacker == null)
			{
				throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepProgramShortcutRef", "Install", "unpacker"));
			}

			return unpacker.InstallationDefinition.ShortcutDictionary.TryGetValue(this.ReferencedObjectId, out TepProgramShortcut shortcut) &&
				   shortcut.Install(unpacker);
		}
	}
}
