/*
 * Turns a command line argument array into a TepBuildOptions object for the package builder. Parse
 * reads the arguments left to right. Each one must be a dash-prefixed key matching an OptionKey
 * letter. Value options consume the following argument through GetNextParameter and their Set
 * helper, which advances the shared index past the value on success, while flag options only set a
 * boolean. The first error stops the scan, and BuildOptions then becomes null, so callers read
 * BuildOptions only after Parse returns true.
 */
namespace Tekla.Structures.ObreZa.Objects
{
    using System;
    using System.Linq;

    using CommonUtilities;

    /// <summary>
    /// TepOptionParser is used when writing a command line approach to the TEP maker
    /// </summary>
    public class TepOptionParser : ITepOptionParser
    {
        /// <summary>
        /// Marks an option key, and also makes GetNextParameter refuse any value that begins with
        /// it, so a value such as "-x" is taken as a missing value rather than as data.
        /// </summary>
        private const string KeyPrefix = "-";

        /// <summary>
        /// Keys are matched by name after the dashes are removed, ignoring case, so "-i" and "-I"
        /// both select I. InvalidKey is only the placeholder IsValidKey starts from, and an
        /// argument that parses to it falls into the switch's default branch and fails the parse.
        /// </summary>
        private enum OptionKey
        {
            /// <summary>
            /// input file path specification 
            /// </summary>
            I, 

            /// <summary>
            /// output file path specification 
            /// </summary>
            O, 

            /// <summary>
            /// log folder specification 
            /// </summary>
            L,

            /// <summary>
            /// signature file specification 
            /// </summary>
            S,

            /// <summary>
            /// signature password 
            /// </summary>
            P,

            /// <summary>
            /// test signature verification 
            /// </summary>
            T,

            /// <summary>
            /// override / set package version
            /// </summary>
            V,

            /// <summary>
            /// append existing version to file name 
            /// </summary>
            A,

            /// <summary>
            /// write warnings / info messages instead of errors when there is no product type defined
            /// </summary>
            W,

            /// <summary>
            /// invalid key
            /// </summary>
            InvalidKey
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public TepOptionParser()
        { 
            // Until Parse succeeds there are no options, so callers must check for null.
            this.BuildOptions = null;
        }

        /// <summary>
        ///  Gets build options  
        /// </summary>
        public TepBuildOptions BuildOptions { get; private set; }

        /// <summary>
        /// Parses command line arguments 
        /// </summary>
        /// <param name="arguments">Command line arguments</param>
        /// <returns>True if no errors occurred, otherwise false</returns>
        public bool Parse(string[] arguments)
        {
            // The message text comes from the logger call, so the problem is logged before the
            // exception is thrown.
            if (arguments == null)
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage(
                    "TepOptionParser", "Parse", "arguments", false));
            }

            // Each call starts from a new options object, so values from an earlier Parse never
            // leak into this one.
            this.BuildOptions = new TepBuildOptions();

            var successFullParse = true;
            // The loop condition stops at the first failed argument, so later arguments are not
            // examined or logged.
            for (var argIndex = 0;
                argIndex < arguments.Count() && successFullParse;
                argIndex++)
            {
                // Every argument reaching this point must be a key, because value arguments are
                // skipped by the Set helpers. A stray value such as "a.xml" with no key before it
                // therefore fails the parse.
                if (IsValidKey(arguments[argIndex], out var key))
                {
                    // Key selection is case-insensitive. Each value option keeps the last
                    // occurrence, so "-o a.tsep -o b.tsep" leaves b.tsep, and flags simply stay
                    // true when repeated.
                    switch (key)
                    {
                        case OptionKey.I:
                            // successFullParse is always true on entry here, so the compound
                            // assignment just takes the helper's result, and the helper moves
                            // argIndex onto the value it consumed.
                            successFullParse &= this.SetInputFileOption(ref argIndex, arguments);
                            break;
                        case OptionKey.O:
                            successFullParse &= this.SetOutputFileOption(ref argIndex, arguments);
                            break;
                        case OptionKey.L:
                            successFullParse &= this.SetLogFolderOption(ref argIndex, arguments);
                            break;
                        case OptionKey.S:
                            successFullParse &= this.SetSignatureFileOption(ref argIndex, arguments);
                            break;
                        case OptionKey.P:
                            successFullParse &= this.SetSignaturePasswordOption(ref argIndex, arguments);
                            break;
                        case OptionKey.V:
                            successFullParse &= this.SetPackageVersionOption(ref argIndex, arguments);
                            break;  
                        // A, T and W are flags that take no value, so argIndex is not advanced and
                        // the next argument must again be a key.
                        case OptionKey.A:
                            this.BuildOptions.AppendVersion = true;
                            break;
                        case OptionKey.T:
                            this.BuildOptions.TestSignatureVerifyModeEnabled = true;
                            break;
                        case OptionKey.W:
                            this.BuildOptions.WarnOnlyOnNoType = true;
                            break;                        
                        // This branch is reached by "-InvalidKey", which Enum.TryParse accepts.
                        default:
                            successFullParse = false;
                            break;
                    }
                }
                else
                {
                    successFullParse = false;
                }
            }

            // Partial options are discarded, so after a failed parse BuildOptions is null rather
            // than half filled.
            if (!successFullParse)
            {
                this.BuildOptions = null;
            }

            return successFullParse;
        }

        /// <summary>
        /// The argument must start with the prefix, and every dash anywhere in it is then removed
        /// before the name is parsed ignoring case. When the prefix test fails the short-circuit
        /// skips TryParse and key stays InvalidKey.
        /// </summary>
        private static bool IsValidKey(string keyword, out OptionKey key)
        {
            key = OptionKey.InvalidKey;
            return keyword.StartsWith(KeyPrefix, StringComparison.InvariantCulture) &&
                Enum.TryParse(keyword.Replace(KeyPrefix, string.Empty), true, out key);
        }

        /// <summary>
        /// Returns null when there is no next argument or when it looks like another key, so "-i -o
        /// out.tsep" gives -i no value. argIndex is not moved here, and callers advance it only
        /// after accepting the value.
        /// </summary>
        private static string GetNextParameter(ref int argIndex, string[] arguments)
        {
            var curParam = GetNextStringFromArgs(ref argIndex, arguments);
            if (curParam == null || curParam.StartsWith(KeyPrefix, StringComparison.InvariantCulture))
            {
                return null;
            }

            return curParam;
        }

        private static string GetNextStringFromArgs(ref int argIndex, System.Collections.Generic.IReadOnlyList<string> arguments)
        {
            // True when argIndex is already the last index. For example, with 3 arguments and
            // argIndex 2, 3 > 2 gives null, and with argIndex 1 the element at index 2 is
            // returned.
            if ((argIndex + 1) > (arguments.Count() - 1))
            {
                return null;
            }

            return arguments[argIndex + 1];
        }

        private bool SetInputFileOption(ref int argIndex, string[] arguments)
        {
            // The value may be null when it is missing or key-like, and it is passed to
            // IsValidPath as is.
            var curParam = GetNextParameter(ref argIndex, arguments);
            if (!TepObjectUtilities.IsValidPath(curParam))
            {
                return false;
            }

            // Environment variables are expanded only after the raw text has been validated, so
            // %VAR% forms are stored already resolved.
            this.BuildOptions.InputFilePath = Environment.ExpandEnvironmentVariables(curParam);
            // This steps onto the consumed value, and the loop's own increment then moves to the
            // next key. For ["-i", "a.xml", "-t"], argIndex goes 0 to 1 here, and then to 2 for
            // "-t".
            ++argIndex;

            return true;
        }

        private bool SetOutputFileOption(ref int argIndex, string[] arguments)
        {
            var curParam = GetNextParameter(ref argIndex, arguments);
            if (!TepObjectUtilities.IsValidPath(curParam))
            {
                return false;
            }

            // The extension is compared on the unexpanded text, ignoring case, so "OUT.TSEP" is
            // accepted but "out.zip" is logged and rejected.
            if (!string.Equals(System.IO.Path.GetExtension(curParam), ".tsep", StringComparison.InvariantCultureIgnoreCase))
            {
                Logger.Instance.WriteErrorMessageToLog("Error - output file path must have file extension of \"*.tsep\".");
                return false;
            }

            this.BuildOptions.OutputFilePath = Environment.ExpandEnvironmentVariables(curParam);
            ++argIndex;

            return true;
        }

        private bool SetLogFolderOption(ref int argIndex, string[] arguments)
        {
            var curParam = GetNextParameter(ref argIndex, arguments);
            if (!TepObjectUtilities.IsValidPath(curParam))
            {
                return false;
            }

            this.BuildOptions.LogFolderPath = Environment.ExpandEnvironmentVariables(curParam);
            ++argIndex;

            return true;
        }

        private bool SetSignatureFileOption(ref int argIndex, string[] arguments)
        {
            var curParam = GetNextParameter(ref argIndex, arguments);
            if (!TepObjectUtilities.IsValidPath(curParam))
            {
                return false;
            }

            this.BuildOptions.SignatureFilePath = Environment.ExpandEnvironmentVariables(curParam);
            ++argIndex;

            return true;
        }

        private bool SetSignaturePasswordOption(ref int argIndex, string[] arguments)
        {
            var curParam = GetNextParameter(ref argIndex, arguments);
            // Any non-empty text not starting with the key prefix is accepted unchanged, with no
            // expansion.
            if (string.IsNullOrEmpty(curParam))
            {
                return false;
            }

            this.BuildOptions.SignaturePassword = curParam;
            ++argIndex;

            return true;
        }

        private bool SetPackageVersionOption(ref int argIndex, string[] arguments)
        {
            var curParam = GetNextParameter(ref argIndex, arguments);
            if (string.IsNullOrEmpty(curParam) || !Version.TryParse(curParam, out var tmpVersion) || tmpVersion == null)
            {
                // A rejected value leaves PackageVersion at 0.0 before reporting the failure.
                this.BuildOptions.PackageVersion = new Version(0, 0);
                return false;
            }

            this.BuildOptions.PackageVersion = tmpVersion;
            ++argIndex;

            return true;
        }
    }    
}
