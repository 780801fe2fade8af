/*
 * Forwards log calls to the shared Logger instance. Because it derives from MarshalByRefObject,
 * calls from another application domain run against the logger in the domain where the listener
 * was created.
 */
using System;

namespace Tekla.Structures.ObreZa.CommonUtilities
{
    [Serializable]
    public class LoggerListener : MarshalByRefObject
    {
        public void SendMessageToLogger(string message)
        {
            Logger.Instance.WriteMessageToLog(message);
        }

        public void SendErrorMessageToLogger(string message)
        {
            Logger.Instance.WriteErrorMessageToLog(message);
        }

        public void SendBlankLineToLogger()
        {
            Logger.Instance.WriteBlankLine();
        }

        public void SendExceptionToLogger(Exception ex)
        {
            Logger.Instance.WriteExceptionToLog(ex);
        }
    }
}
