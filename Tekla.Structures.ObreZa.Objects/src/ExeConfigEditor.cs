/*
 * Loads an application config file as XML and deletes each dependentAssembly entry whose
 * binding-redirect target either cannot be reflection-loaded or is loaded from outside the Global
 * Assembly Cache with no codeBase child. Edit drives the work: it checks that the file exists,
 * hands a snapshot of the entries to RemoveNodesForAssembliesNotInGac, and saves the document back
 * over the same path. Each removal helper detaches a node from its parent in the shared in-memory
 * document. The only state is the logger given to the constructor. Failures are logged and
 * reported through Edit's false result rather than thrown.
 */
using System;
using System.Reflection;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using System.Collections.Generic;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
    /// <summary>
    /// Utility for editing the elements in the Tekla Structures exe.config file.
    /// </summary>
    [Serializable]
    public class ExeConfigEditor : MarshalByRefObject
    {
        #region Fields

        /// <summary>
        /// Receives every progress and error message; it is set once in the constructor and cannot
        /// be null.
        /// </summary>
        private readonly LoggerListener loggerListener;

        #endregion

        #region C'tor

        /// <summary>
        /// Initializes an ExeConfigEditor to edit exe.config files.
        /// </summary>
        /// <param name="listener">The listener to log text to.</param>
        public ExeConfigEditor(LoggerListener listener)
        {
            // Null is rejected here so that every later log call has a target.
            if (listener == null)
            {
                throw new ArgumentNullException(
                    $"Error - In {nameof(ExeConfigEditor)}.{nameof(ExeConfigEditor)}.ctor parameter(s) {new[] { nameof(listener) }} should not be null.");
            }

            this.loggerListener = listener;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Edits the exe.config file available at the path
        /// </summary>
        /// <param name="filePath">The path of the exe.config file.</param>
        public bool Edit(string filePath)
        {
            this.loggerListener?.SendBlankLineToLogger();
            // A missing file is reported and returns false before any XML is read.
            if (!File.Exists(filePath))
            {
                this.loggerListener?.SendErrorMessageToLogger("Unable to find and customise the exe.config file: " + filePath);
                return false;
            }

            this.loggerListener?.SendMessageToLogger("Customizing the exe.config file: " + filePath);
            try
            {
                var xmlDocument = new XmlDocument();
                // With no resolver, Load does not fetch external resources such as DTDs referenced
                // by the file.
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(filePath);
                // GetElementsByTagName returns a live list, so it is copied with ToList to keep
                // the iteration stable while nodes are removed from the document.
                var nodeList = xmlDocument.GetElementsByTagName("dependentAssembly").Cast<XmlNode>().ToList();
                // False here means at least one assembly check failed unexpectedly. Other entries
                // may already be removed in memory, but nothing is saved.
                if (!this.RemoveNodesForAssembliesNotInGac(nodeList))
                {// remove any binding redirects if the assemblies are not in the GAC 
                    return false;
                }

                // The list is a snapshot, so removals do not shrink it. The count is the number of
                // entries originally found, which means the file is saved whenever any existed,
                // even if none were removed.
                if (nodeList.Count > 0)
                {
                    try
                    {
                        xmlDocument.Save(filePath);
                    }
                    catch (Exception ex)
                    {
                        // A save failure is logged as a message rather than an error and returns
                        // false.
                        this.loggerListener?.SendMessageToLogger($"Attempting to save the file caused an unexpected exception of type {ex.GetType()}. The default file will be used.");
                        this.loggerListener?.SendMessageToLogger("Exception message: " + ex.Message);
                        this.loggerListener?.SendBlankLineToLogger();
                        return false;
                    }

                    this.loggerListener?.SendMessageToLogger("Successfully completed customization of the exe.config file: " + filePath);
                    this.loggerListener?.SendBlankLineToLogger();
                    return true;
                }
                else
                {
                    this.loggerListener?.SendMessageToLogger("Attempted customisation of the exe.config file: " + filePath);
                    this.loggerListener?.SendMessageToLogger("But no relevant redirections were found.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Catches failures from Load, such as malformed XML, and from the pruning loop.
                this.loggerListener?.SendErrorMessageToLogger($"Attempting to customize the file caused an unexpected exception of type: " + ex.GetType());
                this.loggerListener?.SendExceptionToLogger(ex);
                this.loggerListener?.SendBlankLineToLogger();
                return false;
            }
        }

        /// <summary>
        /// Entries that lack an assemblyIdentity or a bindingRedirect are logged and left in place.
        /// Returns false only when some check throws an exception other than FileNotFoundException
        /// or FileLoadException, and the loop still continues with the remaining entries.
        /// </summary>
        private bool RemoveNodesForAssembliesNotInGac(IEnumerable<XmlNode> nodeList)
        {
            var returnValue = true;
            foreach (var node in nodeList)
            {
                // Items returned by GetElementsByTagName are elements, so this cast holds.
                var nodeAsElement = (XmlElement)node;
                var assemblyIdentities = nodeAsElement.GetElementsByTagName("assemblyIdentity");
                if (assemblyIdentities.Count < 1)
                {
                    this.loggerListener?.SendMessageToLogger("A dependentAssembly entry in the file has no assembly identity value - this could be a more general problem potentially affecting Tekla Structures.");
                    this.loggerListener?.SendMessageToLogger("Extension may not be affected, so installation will continue.");
                    continue;
                }

                // Only the first identity and the first redirect of an entry are used. Missing
                // attributes come back from GetAttribute as empty strings.
                var assemblyIdentity = (XmlElement)assemblyIdentities[0];
                var name = assemblyIdentity.GetAttribute("name");
                var publicKeyToken = assemblyIdentity.GetAttribute("publicKeyToken");
                var culture = assemblyIdentity.GetAttribute("culture");

                var bindingRedirects = nodeAsElement.GetElementsByTagName("bindingRedirect");
                if (bindingRedirects.Count < 1)
                {
                    this.loggerListener?.SendMessageToLogger($"The entry for dependentAssembly {name} has no binding redirect value - this could be a more general problem potentially affecting Tekla Structures.");
                    this.loggerListener?.SendMessageToLogger("Extension may not be affected, so installation will continue.");
                    continue;
                }

                var newVersion = ((XmlElement)bindingRedirects[0]).GetAttribute("newVersion");
                var assemblyLoadString = $"{name}, Version={newVersion}, PublicKeyToken={publicKeyToken}, Culture={culture}";
                try
                {
                    this.RemoveNodeIfNotInGac(assemblyLoadString, nodeAsElement);
                }
                catch (FileNotFoundException)
                {
                    // FileNotFoundException means no assembly matching the full identity could be
                    // located, so the redirect is dropped.
                    this.RemoveNodeIfAssemblyNotFound(assemblyLoadString, node);
                }
                catch (FileLoadException)
                {
                    // FileLoadException means a file was found but could not be loaded under that
                    // identity, so the redirect is also dropped.
                    this.RemoveNodeIfAssemblyCannotBeLoaded(assemblyLoadString, node);
                }
                catch (Exception ex)
                {
                    this.loggerListener?.SendMessageToLogger($"Attempting to load assembly {name} caused an unexpected {ex.GetType()}.");
                    this.loggerListener?.SendMessageToLogger("Exception message: " + ex.Message);
                    this.loggerListener?.SendBlankLineToLogger();
                    returnValue = false;
                }
            }

            return returnValue;
        }

        private void RemoveNodeIfAssemblyNotFound(string assemblyLoadString, XmlNode node)
        {
            // A node that is already detached has no parent. Returning early avoids logging a
            // removal that would not happen.
            if (node.ParentNode == null)
            {
                return;
            }

            this.loggerListener?.SendMessageToLogger("Removing entry for: " + assemblyLoadString + " as file was not found and could not be loaded.");
            node.ParentNode?.RemoveChild(node);
        }

        private void RemoveNodeIfAssemblyCannotBeLoaded(string assemblyLoadString, XmlNode node)
        {
            if (node.ParentNode == null)
            {
                return;
            }

            this.loggerListener?.SendMessageToLogger("Removing entry for: " + assemblyLoadString + " as file could not be loaded.");
            node.ParentNode?.RemoveChild(node);
        }

        private void RemoveNodeIfNotInGac(string assemblyLoadString, XmlNode node)
        {
            // ReflectionOnlyLoad reads metadata without running the assembly's code. Its
            // exceptions pass to the catch blocks of RemoveNodesForAssembliesNotInGac.
            var assembly = Assembly.ReflectionOnlyLoad(assemblyLoadString);
            if (!assembly.GlobalAssemblyCache)
            {
                // The node is copied to an XElement only so it can be queried with LINQ by
                // namespace. The removal below still acts on the original XmlNode.
                var nodeAsXElement = this.ToXElement(node);
                var nameSpace = "urn:schemas-microsoft-com:asm.v1";
                // Binding elements in config files live in this asm.v1 namespace. A codeBase child
                // gives an explicit load location, so such an entry is kept even when the assembly
                // is outside the GAC.
                if (nodeAsXElement.Descendants(XNamespace.Get(nameSpace) + "codeBase").Count() == 0)
                {
                    this.loggerListener?.SendMessageToLogger("Removing entry for: " + assemblyLoadString + " as file is not installed in the Global Assembly Cache.");
                    node.ParentNode?.RemoveChild(node);
                }
            }
        }

        /// <summary>
        /// Returns null for a null node. Otherwise it parses the node's markup into a separate
        /// tree, so changes to either copy do not affect the other.
        /// </summary>
        private XElement ToXElement(XmlNode node)
        {
            XElement xElement = null;
            if (node != null)
            {
                xElement = XElement.Parse(node.OuterXml);
            }

            return xElement;
        }

        #endregion
    }
}
