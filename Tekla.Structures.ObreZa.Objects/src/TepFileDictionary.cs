/*
 * Holds the file entries of one definition, keyed by Id, so that references can look them up; the
 * first entry with a given Id wins, and later duplicates are logged and refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
    public class TepFileDictionary
    {
        /// <summary>
        /// Returns false for a duplicate Id and keeps the earlier entry; Ids are compared with the
        /// dictionary's default case-sensitive ordinal comparer.
        /// </summary>
        public bool Add(TepFile newFile)
        {
            if (newFile == null)
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepFileDictionary", "Add", "newFile", false));
            }

            if (fileDictionary.ContainsKey(newFile.ObjectId))
            {
                Logger.Instance.WriteErrorMessageToLog("Error - Duplicated file Id in xml file:", newFile.ObjectId);
                return false;
            }
            fileDictionary.Add(newFile.ObjectId, newFile);
            return true;
        }

        /// <summary>
        /// Returns null for an unknown Id; a null id throws from TryGetValue.
        /// </summary>
        public TepFile GetFile(string id)
        {
            TepFile file;
            if (!fileDictionary.TryGetValue(id, out file))
            {
                return null;
            }
            return file;
        }

        public bool ContainsObjectWithSameId(TepFile file)
        {
            if (file == null)
            {
                throw new ArgumentNullException(
                    Logger.Instance.WriteNullParameterErrorMessage("TepFileDictionary",
                                                                   "ContainsObjectWithSameId", "file", false));
            }
            return fileDictionary != null && fileDictionary.ContainsKey(file.ObjectId);
        }

        /// <summary>
        /// Returns a new list in the dictionary's enumeration order, which is not a guaranteed
        /// order.
        /// </summary>
        public IList<TepFile> ToList()
        {
            return fileDictionary.Select(pair => pair.Value).ToList();
        }

        private readonly Dictionary<string, TepFile> fileDictionary = new Dictionary<string, TepFile>();
    }
}
