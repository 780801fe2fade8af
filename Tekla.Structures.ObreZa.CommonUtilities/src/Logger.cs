/*
 * Provides one shared logger that queues timestamped entries in memory and appends them to a dated
 * file in a folder chosen through SetLogFileFolder. Each write adds entries under a lock on the
 * queue and flushes when ten are waiting or when DoPeriodicFlush reports five seconds since its
 * last true result. Error and exception writes set an error flag and flush at once. Until a folder
 * is set, or while it is missing, FlushLog writes nothing and entries stay queued. Setting a
 * folder deletes dated logs other than today's and yesterday's, and TryCleanUpAllLogFiles deletes
 * every dated log on request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Tekla.Structures.ObreZa.CommonUtilities
{
    public class Logger : ILogger
    {
        /// <summary>
        /// Each file is named "&lt;date&gt;_TSEP.log", where the date comes from the oldest entry
        /// in the flush, giving names such as yyyy-MM-dd_TSEP.log.
        /// </summary>
        private const string LogFile = "TSEP.log";

        /// <summary>
        /// Matches the dated files: four, two and two characters separated by dashes, then "_TSEP"
        /// and any extension. Both the age-based clean-up and the manual clean-up use it.
        /// </summary>
        private const string LogFileSearchPattern = "????-??-??_TSEP*.*";

        /// <summary>
        /// Measured in seconds, because DoPeriodicFlush compares it with TotalSeconds.
        /// </summary>
        private const int MaxLogAge = 5;

        /// <summary>
        /// A write that leaves this many entries or more in the queue triggers a flush.
        /// </summary>
        private const int QueueSize = 10;

        /// <summary>
        /// FlushLog starts its counter at 1 and loops while the counter is below this value, so at
        /// most 9 write attempts are made.
        /// </summary>
        private const int MaxRetries = 10;

        private static ILogger instance;

        private static readonly object InstanceLock = new object();

        /// <summary>
        /// Holds the entries waiting to be written and is also the lock for every queue access and
        /// flush. Monitor locks are re-entrant, so WriteMessageToLog can call FlushLog while it
        /// holds this lock.
        /// </summary>
        private Queue<Log> logQueue;

        private bool errorState = false;

        /// <summary>
        /// Stays null until SetLogFileFolder succeeds; until then entries are only queued.
        /// </summary>
        private string logDir;

        /// <summary>
        /// Full path of the file that TryFlushLog last chose from the oldest entry's date.
        /// </summary>
        private string logPath;

        /// <summary>
        /// Updated only by DoPeriodicFlush, not by flushes caused by queue size or errors.
        /// </summary>
        private DateTime lastFlushed = DateTime.Now;

        private Logger()
        {
        }

        /// <summary>
        /// The lazy creation takes a lock, so two threads calling it at the same time the first
        /// time share one instance. The setter lets callers swap in another ILogger.
        /// </summary>
        public static ILogger Instance
        {
            get
            {
                lock (InstanceLock)
                {
                    if (instance == null)
                    {
                        instance = new Logger { logQueue = new Queue<Log>(), errorState = false };
                    }

                    return instance;
                }
            }

            set => instance = value;
        }

        ~Logger()
        {
            this.WriteMessageToLog("Closing log file.");
            this.FlushLog();
        }

        public string LogFilePath()
        {
            return logPath;
        }

        /// <summary>
        /// Pending entries are flushed to the previous folder before the switch. When no folder was
        /// set yet they stay queued and go to the new folder on the next flush. If the folder is
        /// missing and cannot be created, the old folder stays in use and no clean-up runs.
        /// </summary>
        public void SetLogFileFolder(string folder)
        {
            if (this.logQueue.Count > 0)
            {
                this.FlushLog();
            }

            if (!Directory.Exists(folder) && !FileUtilities.CreateDirectory(folder))
            {
                return;
            }

            this.logDir = folder;

            // Runs after each successful folder change and deletes dated logs other than today's
            // and yesterday's.
            this.CleanUpOldFiles();
        }

        public void WriteErrorMessageToLog(string message)
        {
            if (message == null)
            {
                throw new ArgumentException(GetExceptionMessageForNullMessage(nameof(this.WriteErrorMessageToLog), nameof(message)));
            }

            // Error writes set the error flag and flush at once instead of waiting for the queue
            // size or the timer.
            this.SetErrorState();
            this.WriteMessageToLog(message);
            this.FlushLog();
        }

        public void WriteErrorMessageToLog(string message, string messageInfo)
        {
            if (message == null)
            {
                throw new ArgumentException(GetExceptionMessageForNullMessage(nameof(this.WriteErrorMessageToLog), nameof(message)));
            }

            if (messageInfo == null)
            {
                throw new ArgumentException(GetExceptionMessageForNullMessage(nameof(this.WriteErrorMessageToLog), nameof(messageInfo)));
            }

            this.SetErrorState();
            this.WriteMessageToLog(message, messageInfo);
            this.FlushLog();
        }

        public void WriteBlankLine()
        {
            this.WriteMessageToLog(string.Empty);
        }

        public void WriteMessageToLog(string message)
        {
            if (message == null)
            {
                throw new ArgumentException(GetExceptionMessageForNullMessage(nameof(this.WriteMessageToLog), nameof(message)));
            }

            // Remove any leading whitespace to take account of auto-indenting.
            var messageToWrite = message.TrimStart();

            // If this is a localisation key, get localised text instead.
            if (messageToWrite.StartsWith("albl_", StringComparison.InvariantCulture))
            {
                messageToWrite = Translator.GetText(messageToWrite);
            }

            lock (this.logQueue)
            {
                Log logEntry = new Log(messageToWrite);
                this.logQueue.Enqueue(logEntry);

                // A message starting with "error" in any case is followed by a "-----" separator
                // entry. Text from WriteNullParameterErrorMessage, which begins "Error - ", gets
                // one.
                if (messageToWrite.StartsWith("error", StringComparison.CurrentCultureIgnoreCase))
                {
                    logEntry = new Log("-----");
                    this.logQueue.Enqueue(logEntry);
                }

                // Example: with 9 entries queued, one more makes 10 and flushes. With fewer, a
                // flush still happens if 5 seconds have passed since DoPeriodicFlush last returned
                // true.
                if (this.logQueue.Count >= QueueSize || this.DoPeriodicFlush())
                {
                    this.FlushLog();
                }
            }
        }

        public void WriteMessageToLog(string message, string messageInfo)
        {
            if (message == null)
            {
                throw new ArgumentException(GetExceptionMessageForNullMessage(nameof(this.WriteMessageToLog), nameof(message)));
            }

            if (messageInfo == null)
            {
                throw new ArgumentException(GetExceptionMessageForNullMessage(nameof(this.WriteMessageToLog), nameof(messageInfo)));
            }

            // Remove any leading whitespace to take account of auto-indenting.
            var messageToWrite = message.Trim();

            // Both parts are trimmed and joined by one space, e.g. "  Saved " and " a.txt " give
            // "Saved a.txt". The single-argument overload then queues the result.
            if (messageToWrite.StartsWith("albl_", StringComparison.InvariantCulture))
            {
                this.WriteMessageToLog(Translator.GetText(messageToWrite) + " " + messageInfo.Trim());
                return;
            }

            this.WriteMessageToLog(messageToWrite + " " + messageInfo.Trim());
        }

        public void WriteExceptionToLog(Exception ex)
        {
            if (ex == null)
            {
                // Do not use WriteNullParameterErrorMessage() here as infinite recursion would result.
                throw new ArgumentException($"In {nameof(this.WriteExceptionToLog)}({nameof(ex)}) - argument must have a value.");
            }

            this.SetErrorState();
            lock (this.logQueue)
            {
                // Each exception adds four entries in this order: its type, stack trace, message
                // and a blank separator. They are flushed at once while the lock is still held.
                Log logEntry = new Log("Exception thrown of type: " + ex.GetType());
                this.logQueue.Enqueue(logEntry);

                logEntry = new Log(ex.StackTrace);
                this.logQueue.Enqueue(logEntry);

                logEntry = new Log(ex.Message);
                this.logQueue.Enqueue(logEntry);

                logEntry = new Log(string.Empty);
                this.logQueue.Enqueue(logEntry);

                this.FlushLog();
            }
        }

        public void FlushLog()
        {
            lock (this.logQueue)
            {
                // If file does not exist or destination directory has not been set then just return immediately and write
                // nothing - the log is being flushed periodically and could be called before we're ready to do anything.
                // Always sync before returning so that we get in sync with the file system state ASAP.
                if (string.IsNullOrEmpty(this.logDir) ||
                    !Directory.Exists(this.logDir) ||
                    this.logQueue.Count == 0)
                {
                    return;
                }

                // Each failed attempt, for example on a file locked by another process, is
                // followed by a 100 ms wait. After the last failure the entries stay queued for
                // the next flush. The queue lock is held the whole time, so other writers wait
                // through these sleeps.
                var tryFlushResult = false;
                var trys = 1;
                while (!tryFlushResult && trys < MaxRetries)
                {
                    tryFlushResult = this.TryFlushLog();
                    ++trys;
                    if (!tryFlushResult)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
        }

        public bool IsInErrorState()
        {
            return this.errorState;
        }

        public void ResetErrorState()
        {
            this.errorState = false;
        }

        public void ShowLog()
        {
            this.FlushLog();
            // logPath is set only by a successful TryFlushLog, so while nothing was ever written
            // there is no log to open.
            if (!string.IsNullOrEmpty(this.logPath))
            {
                Process.Start(this.logPath);
            }
        }

        public bool TryCleanUpAllLogFiles(out string errorMessage)
        {
            errorMessage = string.Empty;
            // With no usable folder there is nothing to delete, and the call reports success.
            if (this.logDir == null || !Directory.Exists(this.logDir))
            {
                return true;
            }

            try
            {
                // Pending entries are written before the deletion, so they are removed along with
                // the files.
                this.FlushLog();

                var logFiles = Directory.GetFiles(this.logDir, LogFileSearchPattern);
                foreach (var eachFile in logFiles)
                {
                    try
                    {
                        // A failed delete records the message, but the loop continues, so one
                        // locked file does not stop the others from being deleted.
                        File.Delete(eachFile);
                    }
                    catch (Exception)
                    {
                        errorMessage = $"Unable to delete one or more log files in folder: {this.logDir}, are they open or in use?";
                    }
                }

                return string.IsNullOrEmpty(errorMessage);
            }
            catch (Exception ex)
            {
                errorMessage = $"Exception of type {ex.GetType()} thrown when try to clean log file folder {this.logDir}.";

                return false;
            }
            finally
            {
                // Runs whatever the outcome, so the notice starts a fresh file for today, and any
                // error text is logged beneath it.
                this.WriteMessageToLog("New log file started after manual deletion of existing logs.");
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    this.WriteMessageToLog("Errors were encountered during the last attempt to clean any existing log files.");
                    this.WriteMessageToLog("Error was: " + errorMessage);
                }

                this.FlushLog();
            }
        }

        public string WriteNullParameterErrorMessage(string className, string methodName, string parameterName, bool mentionWhitespace = false)
        {
            // Logged as an error, which sets the error state and flushes, and returned so the
            // caller can throw it. E.g. ("A", "B", "x", true) gives "Error - In A.B() parameter x
            // should not be null or whitespace."
            var message = $"Error - In {className}.{methodName}() parameter {parameterName} should not be null" + (mentionWhitespace ? " or whitespace." : ".");
            this.WriteErrorMessageToLog(message);
            return message;
        }

        public string WriteNullParametersErrorMessage(string className, string methodName, IEnumerable<string> parameterNames)
        {
            // Names are joined with the current culture's list separator plus a space, e.g. "a, b"
            // where that separator is a comma.
            var message = $"Error - In {className}.{methodName}() parameter(s) {string.Join(CultureInfo.CurrentCulture.TextInfo.ListSeparator + " ", parameterNames)} should not be null.";
            this.WriteErrorMessageToLog(message);
            return message;
        }

        private static string GetLogDate(int daysFromToday = 0)
        {
            // Local date moved by daysFromToday and formatted yyyy-MM-dd. -1 gives yesterday's
            // date, which CleanUpOldFiles keeps.
            var logDate = DateTime.Now;
            logDate = logDate.AddDays(daysFromToday);
            return logDate.ToString("yyyy-MM-dd");
        }

        private static string GetExceptionMessageForNullMessage(string methodName, string parameterName)
        {
            return $"In {methodName} - parameter '{parameterName}' must have a value (may be whitespace).";
        }

        private void CleanUpOldFiles()
        {
            if (this.logDir == null || !Directory.Exists(this.logDir))
            {
                return;
            }

            try
            {
                // Full paths are compared ignoring case. Directory.GetFiles returns paths built on
                // the same logDir, so today's and yesterday's files match and are kept.
                var todaysLogPath = Path.Combine(this.logDir, GetLogDate() + "_" + LogFile);
                var yesterdaysLogPath = Path.Combine(this.logDir, GetLogDate(-1) + "_" + LogFile);

                var logFiles = Directory.GetFiles(this.logDir, LogFileSearchPattern);
                foreach (var eachFile in logFiles)
                {
                    if (!eachFile.Equals(todaysLogPath, StringComparison.InvariantCultureIgnoreCase) &&
                        !eachFile.Equals(yesterdaysLogPath, StringComparison.InvariantCultureIgnoreCase))
                    {
                        try
                        {
                            File.Delete(eachFile);
                        }
                        catch (Exception ex)
                        {
                            // A delete failure is logged into the folder being cleaned, and the
                            // loop moves on.
                            this.WriteErrorMessageToLog("Error - Unable to delete log file: " + eachFile);
                            this.WriteExceptionToLog(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.WriteErrorMessageToLog("Error - Unable to clean log folder.");
                this.WriteExceptionToLog(ex);
            }
        }

        private bool DoPeriodicFlush()
        {
            // Example: if the last true result was 6 seconds ago, this returns true and restarts
            // the window; at 3 seconds it returns false.
            if ((DateTime.Now - this.lastFlushed).TotalSeconds >= MaxLogAge)
            {
                this.lastFlushed = DateTime.Now;
                return true;
            }

            return false;
        }

        private void SetErrorState()
        {
            this.errorState = true;
        }

        private bool TryFlushLog()
        {
            if (string.IsNullOrEmpty(this.logDir) ||
                !Directory.Exists(this.logDir) ||
                this.logQueue.Count == 0)
            {
                // An empty queue or a missing folder counts as success, so FlushLog's retry loop
                // stops at once.
                return true; // nothing to flush not really a fail.
            }

            // Check for a change in date and write to the different log.
            var logEntry = this.logQueue.Peek();
            // The file is chosen by the oldest entry's date. All entries in one flush therefore go
            // to that day's file, even those queued after midnight.
            var filename = logEntry.LogDate + "_" + LogFile;
            this.logPath = Path.Combine(this.logDir, filename);

            try
            {
                // Open file for writing with file sharing mode set to prevent other processes getting exclusive access during our operations.
                // Must dispose of objects correctly even if there are exceptions, by using "using {}" code patterns.
                using (var fs = File.Open(this.logPath, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    using (var log = new StreamWriter(fs) { AutoFlush = true })
                    {
                        // The first entry is written on its own because it was already peeked to
                        // pick the file name. Each line is the time, a tab, then the message.
                        log.WriteLine("{0}\t{1}", logEntry.LogTime, logEntry.Message);
                        // AutoFlush sends each line to the file as it is written, and each entry is
                        // removed only after that, so if a write fails, the entries still queued
                        // are kept for a retry.
                        this.logQueue.Dequeue();
                        while (this.logQueue.Count > 0)
                        {
                            logEntry = this.logQueue.Peek();
                            log.WriteLine("{0}\t{1}", logEntry.LogTime, logEntry.Message);
                            this.logQueue.Dequeue();
                        }
                    }
                }

                return true;
            }
            catch
            {
                // Any failure to open or write becomes false so FlushLog can retry. Entries not
                // yet dequeued stay in order.
                return false;
            }
        }

        /// <summary>
        /// The date and time are stamped when the entry is created, not when it is written, and the
        /// date decides which file it lands in.
        /// </summary>
        private sealed class Log
        {
            public Log(string message)
            {
                this.Message = message;
                this.LogDate = GetLogDate();
                // A 12-hour clock with AM/PM, for example "03:04:05.123 PM", in every culture.
                this.LogTime = DateTime.Now.ToString("hh:mm:ss.fff tt", CultureInfo.InvariantCulture);
            }

            public string Message { get; private set; }

            public string LogTime { get; private set; }

            public string LogDate { get; private set; }
        }
    }
}
