/*
 * Wraps Environment.GetFolderPath behind an interface. Any exception is logged and turned into an
 * empty string, so callers must treat an empty result as failure.
 */
using System;

namespace Tekla.Structures.ObreZa.CommonUtilities
{
    public class EnvironmentWrapper : IEnvironmentWrapper
    {
        public string GetEnvironmentSpecialFolder(Environment.SpecialFolder name)
        {
            try
            {
                return Environment.GetFolderPath(name);
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteMessageToLog("Exception thrown in GetEnvironmentSpecialFolder.");
                Logger.Instance.WriteExceptionToLog(ex);
                return string.Empty;
            }
        }
    }
}
