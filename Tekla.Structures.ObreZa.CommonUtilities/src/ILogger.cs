using System;
using System.Collections.Generic;

namespace Tekla.Structures.ObreZa.CommonUtilities
{
    /// <summary>
    /// Writes can throw ArgumentException on null input. Error writes set a flag that stays set
    /// until ResetErrorState is called.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Flush the Log to disk.
        /// </summary>
        void FlushLog();

        /// <summary>
        /// Gets a value indicating whether is in error state.
        /// </summary>
        /// <returns>
        /// True if in an error state else false.
        /// </returns>
        bool IsInErrorState();

        /// <summary>
        /// Returns the path to the log file if it exists else null.
        /// </summary>
        string LogFilePath();

        /// <summary>
        /// Reset the logger error state.
        /// </summary>
        void ResetErrorState();

        /// <summary>
        /// Sets the log file folder.
        /// </summary>
        void SetLogFileFolder(string folder);

        /// <summary>
        /// Show the log file in an external application.
        /// </summary>
        void ShowLog();

        /// <summary>
        /// Deletes all previous log files from disk, returns true if successful else false with an error message.
        /// </summary>
        /// <param name="errorMessage">An Error message for any exceptions thrown or issues with deleting old files.</param>
        /// <returns>True if no issues, else false with an error message.</returns>
        bool TryCleanUpAllLogFiles(out string errorMessage);

        /// <summary>
        /// Writes a blank line to the log file.
        /// </summary>
        void WriteBlankLine();

        /// <summary>
        /// Writes an error message to the log file.
        /// </summary>
        /// <param name="message">The error message.</param>
        void WriteErrorMessageToLog(string message);

        /// <summary>
        /// Writes an error message followed by details to the log file.
        /// </summary>
        /// <param name="message">The error message.</param>
        /// <param name="messageInfo">The error details.</param>
        void WriteErrorMessageToLog(string message, string messageInfo);

        /// <summary>
        /// Writes an exception to the log file.
        /// </summary>
        /// <param name="ex">The exception.</param>
        void WriteExceptionToLog(Exception ex);

        /// <summary>
        /// Write message to the log file.
        /// </summary>
        /// <param name="message">The message to log.</param>
        void WriteMessageToLog(string message);

        /// <summary>
        /// Write message and details to the log file.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="messageInfo">The details.</param>
        void WriteMessageToLog(string message, string messageInfo);

        /// <summary>
        /// Writes a null parameter error message to the log file and to the caller for throwing and action.
        /// </summary>
        /// <param name="className">The calling class name.</param>
        /// <param name="methodName">The calling method name.</param>
        /// <param name="parameterName">The parameter name that is null.</param>
        /// <param name="mentionWhitespace">Indicate in the text that white spaces are also a problem.</param>
        /// <returns>The error message to be reported to the caller for throw.</returns>
        string WriteNullParameterErrorMessage(string className, string methodName, string parameterName, bool mentionWhitespace = false);

        /// <summary>
        /// Writes a set of null parameter error messages to the log file and to the caller for throwing and action.
        /// </summary>
        /// <param name="className">The calling class name.</param>
        /// <param name="methodName">The calling method name.</param>
        /// <param name="parameterNames">The parameter names that are null.</param>
        /// <returns>The error message list to be reported to the caller for throw.</returns>
        string WriteNullParametersErrorMessage(string className, string methodName, IEnumerable<string> parameterNames);
    }
}
