/*
 * Keeps a process-wide set of GUIDs already seen. Each check records the GUID, so checking the
 * same GUID a second time reports it as repeated. The set is created on first use and replaced
 * with an empty one by ReInitialize.
 */
using System;
using System.Collections.Generic;

namespace Tekla.Structures.ObreZa.CommonUtilities
{
    public static class GuidTracker
    {
        private static HashSet<Guid> guidsInUse;

        public static bool IsUniqueGuid(Guid guid)
        {
            if (guidsInUse == null)
            {
                guidsInUse = new HashSet<Guid>();
            }

            if (guidsInUse.Contains(guid))
            {
                Logger.Instance.WriteErrorMessageToLog("Error - Guid is repeated in the xml project file:", guid.ToString());
                return false;
            }

            guidsInUse.Add(guid);
            return true;
        }

        /// <summary>
        /// Goes through IsUniqueGuid, so it records the GUID as well: calling both methods for one
        /// new GUID reports it as duplicated on the second call.
        /// </summary>
        public static bool IsDuplicatedGuid(Guid guid)
        {
            return !GuidTracker.IsUniqueGuid(guid);
        }

        public static void ReInitialize()
        {
            guidsInUse = new HashSet<Guid>();
        }
    }
}
