/*
 * A reference to a file entry by Id; installing it looks the entry up in the definition's file
 * dictionary and runs that entry's Install.
 */
using System;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
    public class TepFileRef : TepComponentElementReference
    {
        public TepFileRef(string objectId)
            : base(objectId)
        {
        }

        public override bool Install(TepInstaller unpacker)
        {
            if (unpacker == null)
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepFileRef", "Install", "unpacker", false));
            }

            TepFile file = unpacker.InstallationDefinition.FileDictionary.GetFile(ReferencedObjectId);
            // An unknown Id gives false here without a log message.
            return file != null && file.Install(unpacker);
        }
    }
}
