using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace Tekla.Structures.ObreZa.Objects
{
    using Tekla.Structures.ObreZa.CommonUtilities;

    public class TepPathsHandler
    {
        #region Data Members

        private readonly Dictionary<string, TepPath> pathDictionary;

        #endregion

        #region Constructor

        /// <summary>
        ///     Constructor of class used for handling dynamic output path assignment which the xml configuration brings with it
        /// </summary>
        public TepPathsHandler()
        {
            this.pathDictionary = new Dictionary<string, TepPath>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// True once at least one path, configured or predefined, has been added.
        /// </summary>
        internal bool HasPathsDefined => this.pathDictionary.Count > 0;

        #endregion

        #region Public API

        /// <summary>
        /// Creates a paths handler from a ObreZa definition XML node.
        /// </summary>
        /// <param name="tepNode">Tep Definition Xml node.</param>
        /// <param name="outerKey">The outer Xml node name.</param>
        /// <param name="innerKey">The inner Xml node name.</param>
        /// <returns>
        /// A Tuple of bool status flag that is false if invalid nodes are in the node list and
        /// a TepPathsHandler with paths created from the valid nodes found in the node list.
        /// </returns>
        public static Tuple<bool, TepPathsHandler> CreatePathHandlerFromXmlNode(XmlNode tepNode, string outerKey, string innerKey)
        {
            if (tepNode == null)
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage(nameof(TepPathsHandler), nameof(CreatePathHandlerFromXmlNode), nameof(tepNode)));
            }

            var status = true;

            var pathHandler = new TepPathsHandler();

            // A missing outer node is not an error: the status stays true and the handler is
            // empty.
            var outerNode = tepNode.SelectSingleNode(outerKey);
            if (outerNode != null)
            {
                // The cast throws if the outer node is not an element, such as an attribute
                // selected by the XPath.
                var innerNodeList = ((XmlElement)outerNode)?.SelectNodes(innerKey);
                if (innerNodeList == null)
                {
                    return new Tuple<bool, TepPathsHandler>(status, pathHandler);
                }

                // The foreach casts every selected node to XmlElement, so innerKey must select
                // only elements.
                foreach (XmlElement innerNode in innerNodeList)
                {
                    if (innerNode == null)
                    {
                        continue;
                    }

                    var id = innerNode.GetAttribute("Id");
                    var value = innerNode.GetAttribute("Value");
                    // An entry with a missing or empty Id or Value is skipped and flags the result
                    // as invalid, but the remaining valid entries are still loaded.
                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(value))
                    {
                        Logger.Instance.WriteErrorMessageToLog("Error - Invalid source path found.");
                        status = false;
                    }
                    else
                    {
                        pathHandler.AddPath(id, new TepPath(value));
                    }
                }
            }

            return new Tuple<bool, TepPathsHandler>(status, pathHandler);
        }

        /// <summary>
        ///     If path with the specified key does not exist in path dictionary, a new path with the specified
        ///     key is added to the dictionary.
        /// </summary>
        /// <param name="key">Path key.</param>
        /// <param name="path">Path object.</param>
        public void AddPath(string key, TepPath path)
        {
            // The first registration of a key wins. Duplicate Ids in the XML and predefined keys
            // added after the XML paths are silently ignored, so a configured
            // TEPDEFINITIONFILEFOLDER is not overwritten by the predefined one.
            if (this.pathDictionary.ContainsKey(key))
            {
                return;
            }

            this.pathDictionary.Add(key, path);
        }

        /// <summary>
        ///     Gets path from dictionary by key
        /// </summary>
        /// <param name="key">Path key</param>
        /// <returns>Path object corresponding to the key, returns null if not found.</returns>
        public TepPath GetPath(string key)
        {
            // A null or empty key returns null instead of throwing from the dictionary lookup.
            if (!string.IsNullOrEmpty(key) && this.pathDictionary.TryGetValue(key, out var pathRecord))
                return pathRecord;

            return null;
        }

        /// <summary>
        ///     Resolves the given path in TEP extension.
        ///     The method takes a path and replaces the path variable (e.g. %SOURCEPATH500%) with its actual saved parameterised
        ///     path and then checks if the resulting path is resolvable in TEP (i.e. does not contain any invalid path variables)
        /// </summary>
        /// <param name="pathWithVariables">Non-parameterized path (e.g. %SOURCEPATH500%\Qtf\CustomQtf.cs).</param>
        /// <returns>A path which is independent and has been verified as resolvable in TEP i.e. it can be used for output, null if not resolvable</returns>
        public string GetResolvedPath(string pathWithVariables)
        {
            if (string.IsNullOrWhiteSpace(pathWithVariables))
            {
                // Whitespace-only input is rejected here as well as null or empty.
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage(nameof(TepPathsHandler), nameof(GetResolvedPath), nameof(pathWithVariables), true));
            }

            // The xml file defines paths containing backslashes ('\').
            // If forward slashes appear where they are not the platform's directory separator,
            // we can't resolve the path.
            if (pathWithVariables.Contains("/") && System.IO.Path.DirectorySeparatorChar != '/')
            {
                Logger.Instance.WriteErrorMessageToLog($"Error - Cannot resolve a path containing forward slashes ('/'): {pathWithVariables}");
                return null;
            }

            var workingPath = pathWithVariables;
            // The lazy match takes the shortest %...% span, so "%A%\%B%" yields two tokens rather
            // than one spanning both.
            var pathVariableRegex = new Regex("%.*?%");
            var pathHasVariables = true;
            var passCount = 0;

            // Loop over possible path variables, replacing them with their values.
            // The loop ends once there are no path variables to replace in the current path.
            while (pathHasVariables)
            {
                // Step 1. Repeatedly replace path variables (%KEY%) found in the working path with the corresponding path associated with the key.
                var matches = pathVariableRegex.Matches(workingPath);
                // Resolution repeats while any %...% token remains, so a value may itself contain
                // %KEY% tokens; e.g. A="%B%\x", B="C:\d" turns "%A%\y" into "%B%\x\y" and then
                // "C:\d\x\y". A chain of keys takes at most one pass a key, so a pass beyond that
                // means a key whose value leads back to itself, and the path is unresolvable.
                pathHasVariables = matches.Count > 0;
                if (pathHasVariables && passCount++ > this.pathDictionary.Count)
                {
                    Logger.Instance.WriteErrorMessageToLog("Error - A path variable leads back to itself in path:", pathWithVariables);
                    return null;
                }

                foreach (var match in matches)
                {
                    var pathVariable = match.ToString().TrimStart('%').TrimEnd('%');
                    if (pathDictionary.TryGetValue(pathVariable, out var variablePath) &&
                        variablePath != null &&
                        !string.IsNullOrEmpty(variablePath.ParameterisedPath))
                    {
                        // Replace swaps every occurrence of the token at once, so a later match of
                        // the same token finds nothing left and changes nothing.
                        workingPath = workingPath.Replace(match.ToString(), variablePath.ParameterisedPath);
                    }
                    else
                    {
                        // Any unknown or empty key makes the whole path unresolvable; nothing is
                        // partly substituted.
                        Logger.Instance.WriteErrorMessageToLog("Error - Cannot resolve a keyword used in the source path variables - keyword =", match.ToString());
                        return null;
                    }
                }
            }

            return workingPath;
        }

        /// <summary>
        /// Checks all paths in the path map are resolvable.
        /// </summary>
        /// <returns>True if and only if all paths in the path map are resolvable.</returns>
        public bool CheckAllPathVariablesAreResolvable()
        {
            // A path with an empty or whitespace value makes GetResolvedPath throw rather than
            // report false.
            var allPaths = this.pathDictionary.Select(pair => pair.Value.ParameterisedPath).ToList();

            return this.CheckAllPathVariablesAreResolvable(allPaths);
        }

        /// <summary>
        /// Returns true if and only if all paths in the list are resolvable by TEP using path mapping.
        /// </summary>
        /// <param name="paths">List of paths to check.</param>
        /// <returns>True if and only if all paths are mappable.</returns>
        public bool CheckAllPathVariablesAreResolvable(IEnumerable<string> paths)
        {
            if (paths == null)
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage(nameof(TepPathsHandler), nameof(CheckAllPathVariablesAreResolvable), nameof(paths)));
            }

            var status = true;

            // Every path is checked even after a failure, so all unresolvable paths are logged in
            // one pass.
            foreach (var path in paths)
            {
                var mappedPath = this.GetResolvedPath(path);
                if (mappedPath == null)
                {
                    Logger.Instance.WriteErrorMessageToLog("Error - Cannot resolve path variable:", path);
                    status = false;
                }
            }

            return status;
        }

        /// <summary>
        /// Adds predefined paths when constructing a TepPathsHandler to find inputs in a TEP Project.
        /// </summary>
        /// <param name="definitionFileFolderPath">Root path to the TEP Project Definition Files.</param>
        public void AddPredefinedInputPaths(string definitionFileFolderPath)
        {
            this.AddPath("TEPDEFINITIONFILEFOLDER", new TepPath(definitionFileFolderPath));
        }


        /// <summary>
        /// Adds predefined paths when constructing a TepPathsHandler for Tep Exports.
        /// </summary>
        /// <param name="definitionFileFolderPath">Root path to the TEP Project Definition Files.</param>
        /// <param name="targetTeklaVersionDataDir">The Tekla version specific data directory for export paths binding.</param>
        public void AddPredefinedOutputPaths(string definitionFileFolderPath, string targetTeklaVersionDataDir)
        {
            this.AddPath("TEPDEFINITIONFILEFOLDER", new TepPath(definitionFileFolderPath));

            // Without a version data directory only the definition folder key is registered and
            // the version-specific output bindings are left out.
            if (string.IsNullOrEmpty(targetTeklaVersionDataDir))
            {
                return;
            }

            var outputBindings = TepOutputPathBindingResolver.GetBindingPaths(targetTeklaVersionDataDir);
            foreach (var keyPathPair in outputBindings)
            {
                // A binding key that is already present keeps its existing path.
                this.AddPath(keyPathPair.Item1, new TepPath(keyPathPair.Item2));
            }
        }

        #endregion
    }
}
