/*
 * Holds the settings for building a TEP package and checks them before use. IsValid runs every
 * check and logs each failure instead of stopping at the first, so one call reports every problem.
 * It also has side effects: it fills in a default log folder and creates that folder on disk.
 * WritePathsToConsole calls IsValid first, so the log folder it prints already has that default
 * applied.
 */
using System;
using System.IO;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
    /// <summary>
    /// Basic container class to hold the values of the command line arguments for building a TEP.
    /// </summary>
    public class TepBuildOptions
    {
        public string InputFilePath { get; set; }

        public string OutputFilePath { get; set; }

        public string LogFolderPath { get; set; }

        public string SignatureFilePath { get; set; }

        public string SignaturePassword { get; set; }

        public Version PackageVersion { get; set; }

        public bool TestSignatureVerifyModeEnabled { get; set; }

        public bool AppendVersion { get; set; }

        public bool WarnOnlyOnNoType { get; set; }

        public bool IsValid()
        {
            bool fileValidationPassed = true;

            // input file is required and must be readable.
            if (string.IsNullOrEmpty(InputFilePath))
            {
                Logger.Instance.WriteErrorMessageToLog("Error - Input file path is null or empty.");
                fileValidationPassed = false;
            }
            else if (!FileUtilities.FileExistsAndIsReadable(InputFilePath))
            {
                Logger.Instance.WriteErrorMessageToLog("Error- Input file is missing or unreadable:", InputFilePath);
                fileValidationPassed = false;
            }

            //Output file is optional, 
            if (string.IsNullOrEmpty(OutputFilePath))
            {
                Logger.Instance.WriteMessageToLog("Output file path is not defined - will use output path defined in the tsep definition file.");
            }
            else
            {
                // Only the two not-writable states fail here; any other status passes, whether or
                // not the file exists yet.
                FileStatus outputFileStatus = new FileStatusWrapper().GetFileStatus(OutputFilePath);

                // Must be an empty parameter, null or a valid full filename.
                if (outputFileStatus == FileStatus.ExistsNotWritable || outputFileStatus == FileStatus.MissingNotWritable)
                {
                    Logger.Instance.WriteErrorMessageToLog("Error - Output file is not writeable: ", OutputFilePath);
                    fileValidationPassed = false;
                }
            }

            // log folderpath is not required, just emite warning if not provided.
            if (string.IsNullOrEmpty(LogFolderPath))
            {
                // The default comes from the output path, so C:\out\pkg.tsep gives the folder
                // C:\out\pkg.tsep.log. If OutputFilePath is empty too, the result is just ".log",
                // a folder relative to the current directory. The notice goes through the error
                // log even though it is only a warning.
                LogFolderPath = OutputFilePath + ".log";
                Logger.Instance.WriteErrorMessageToLog("Warning - Log folder path not provided, will create log in: " + LogFolderPath);
            }

            // The folder is created before its status is read, so the check sees a folder that
            // exists. Directory.CreateDirectory throws when it cannot create the folder, so an
            // unwritable location can surface as an exception rather than a false result.
            Directory.CreateDirectory(LogFolderPath);
            FileStatus logFolderStatus = FileUtilities.GetFolderStatus(LogFolderPath);
            if (logFolderStatus == FileStatus.ExistsNotWritable || logFolderStatus == FileStatus.MissingNotWritable)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - Log folder is not writeable:", LogFolderPath);
                fileValidationPassed = false;
            }

            // The signature file is optional and is checked only when a path is given.
            if (!string.IsNullOrEmpty(SignatureFilePath) && !FileUtilities.FileExistsAndIsReadable(SignatureFilePath))
            {
                Logger.Instance.WriteErrorMessageToLog("Error - signature file is missing or unreadable:", SignatureFilePath);
                fileValidationPassed = false;
            }

            if (PackageVersion != null && PackageVersion == new Version(0, 0))
            {
                Logger.Instance.WriteErrorMessageToLog("Error - package version override is invalid version.");
                fileValidationPassed = false;
            }

            return fileValidationPassed;
        }

        /// <summary>
        /// Writes human-readable file paths to the console for debugging.
        /// </summary>
        public void WritePathsToConsole(IConsoleWrapper consoleWrapper)
        {
            // IsValid runs here with its side effects. When consoleWrapper is null, every output
            // line is skipped, but validation still happens.
            if (!this.IsValid())
            {
                consoleWrapper?.WriteLine(StandaloneTranslator.Translate("InvalidOrNoCommandLineArguments"));
                return;
            }

            consoleWrapper?.WriteLine(StandaloneTranslator.Translate("ProjectFilePath").Trim() + " " + InputFilePath);

            consoleWrapper?.WriteLine(StandaloneTranslator.Translate("OutPutFilePath").Trim() + " " + OutputFilePath);

            consoleWrapper?.WriteLine(StandaloneTranslator.Translate("LogFilePath").Trim() + " " + LogFolderPath);

            if (!string.IsNullOrEmpty(SignatureFilePath))
            {
                consoleWrapper?.WriteLine("Signature file path: " + SignatureFilePath);
            }
            else
            {
                consoleWrapper?.WriteLine("No Signature file path specified.");
            }

            if (!string.IsNullOrEmpty(SignaturePassword))
            {
                // The password itself is never written, only whether one was set.
                consoleWrapper?.WriteLine("Signature password: ********");
            }
            else
            {
                consoleWrapper?.WriteLine("No Signature password specified.");
            }

            consoleWrapper?.WriteLine("Test Signature verify mode = " + this.TestSignatureVerifyModeEnabled);
        }
    }
}
