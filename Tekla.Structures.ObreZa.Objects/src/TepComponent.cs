/*
 * Builds TEP components from XML and installs them. GetListOfComponentsFromXml first checks each
 * component element's Id and Guid, then reads its child elements. Full File, Shortcut and Folder
 * definitions are registered in the shared collections of the TepInstallationDefinition, and every
 * child, full or Ref, becomes a reference stored on the component. Any problem clears the
 * definition's IsValidForInstalling flag but parsing goes on, so all errors are logged in one
 * pass. Install later walks those references and installs each one through the given TepInstaller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
    /// <summary>
    /// Object to hold a TEP "Component" - every file or shortcut must belong to a component.
    /// </summary>
    public class TepComponent : TepObject
    {
        /// <summary>
        /// Only references are kept here; the objects they point to live in the definition's
        /// dictionaries.
        /// </summary>
        private readonly HashSet<TepComponentElementReference> componentElementRefsList;

        public TepComponent(string objectId, Guid guid) : base(objectId)
        {
            ComponentGuid = guid;
            componentElementRefsList = new HashSet<TepComponentElementReference>();
        }

        public Guid ComponentGuid { get; set; }

        /// <summary>
        /// Invalid components are left out of the returned list, not just flagged, and the list is
        /// not added to any dictionary here.
        /// </summary>
        public static IEnumerable<TepComponent> GetListOfComponentsFromXml(IEnumerable componentsNodeList, TepInstallationDefinition tepDefinition)
        {
            if (tepDefinition == null)
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepComponent", "GetListOfComponentsFromXml", "tepDefinition", false));
            }

            List<TepComponent> newComponentsList = new List<TepComponent>();
            foreach (XmlElement componentElement in componentsNodeList.Cast<XmlElement>())
            {
                string idString;
                Guid guid;

                if (ValidateComponentXmlElement(componentElement, out idString, out guid))
                {
                    TepComponent newComponent = new TepComponent(idString, guid);
                    // SelectNodes("*") returns only element children, so text and comment nodes
                    // never reach the dispatch in PopulateComponentElementsFromXml.
                    XmlNodeList componentElementsList = componentElement.SelectNodes("*");
                    newComponent.PopulateComponentElementsFromXml(componentElementsList, tepDefinition);
                    newComponentsList.Add(newComponent);
                }
                else
                {
                    tepDefinition.IsValidForInstalling = false;
                }
            }

            return newComponentsList;
        }

        public bool Install(TepInstaller unpacker)
        {
            bool installStatus = true;
            foreach (TepComponentElementReference componentElementRef in this.componentElementRefsList)
            {
                // Using &= rather than && keeps installing the remaining references after one
                // fails. The result is true only if every reference succeeds, and true for a
                // component with none. HashSet order is not defined, so no install order can be
                // assumed.
                installStatus &= componentElementRef.Install(unpacker);
            }

            return installStatus;
        }

        private static bool ValidateComponentXmlElement(XmlElement element, out string id, out Guid guid)
        {
            // Both outputs get defaults first because an out parameter must be assigned before the
            // early return on a null element; new Guid() is Guid.Empty.
            id = string.Empty;
            guid = new Guid();

            bool xmlElementIsValid = true;
            if (element == null)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - null element encountered in xml file.");
                return false;
            }
            // GetAttribute returns an empty string for an absent attribute, which the check below
            // treats the same as an empty one.
            id = element.GetAttribute("Id");
            if (string.IsNullOrEmpty(id))
            {
                Logger.Instance.WriteErrorMessageToLog("Error - element with missing Id encountered in xml file ");
                xmlElementIsValid = false;
            }

            // The Guid is checked even after a bad Id, so both problems are logged. After a failed
            // parse, guid is left as Guid.Empty.
            string guidString = element.GetAttribute("Guid");
            if (string.IsNullOrEmpty(guidString) || !Guid.TryParse(guidString, out guid))
            {
                Logger.Instance.WriteErrorMessageToLog("Error - element with missing or invalid GUID encountered in xml file.");
                xmlElementIsValid = false;
            }
            return xmlElementIsValid;
        }

        private void PopulateComponentElementsFromXml(IEnumerable xmlNodes, TepInstallationDefinition tepDefinition)
        {
            // Elements with no attributes are skipped silently and do not clear
            // IsValidForInstalling. Names are matched case-sensitively, so "file" falls to the
            // default branch.
            foreach (XmlElement xmlElement in xmlNodes.Cast<XmlElement>().Where(element => element != null && element.HasAttributes))
            {
                switch (xmlElement.Name)
                {
                    case "File":
                        AddTepFile(tepDefinition, xmlElement);
                        break;

                    case "FileRef":
                        AddTepFileRef(tepDefinition, xmlElement);
                        break;

                    case "Shortcut":
                        AddTepProgramShortcut(tepDefinition, xmlElement);
                        break;

                    case "ShortcutRef":
                        AddTepProgramShortcutRef(tepDefinition, xmlElement);
                        break;

                    case "Folder":
                        AddTepEmptyFolder(tepDefinition, xmlElement);
                        break;

                    case "FolderRef":
                        AddTepEmptyFolderRef(tepDefinition, xmlElement);
                        break;

                    default:
                        Logger.Instance.WriteErrorMessageToLog("Error - unexpected xml element name found:", xmlElement.Name);
                        tepDefinition.IsValidForInstalling = false;
                        break;
                }
            }
        }

        private void AddTepEmptyFolder(TepInstallationDefinition tepDefinition, XmlElement element)
        {
            var folderItem = TepEmptyFolder.CreateFromXmlElement(element);
            if (folderItem == null)
            {
                Logger.Instance.WriteErrorMessageToLog("Error creating Folder object from xml element.");
                tepDefinition.IsValidForInstalling = false;
                return;
            }
            // With &=, a false result from Add clears the flag, while a true result can never set
            // it back. The reference below is added either way.
            tepDefinition.IsValidForInstalling &= tepDefinition.FolderDictionary.Add(folderItem);

            // Create a Folder Ref and add it to our list.
            var newComponent = new TepEmptyFolderRef(folderItem.ObjectId);
            AddComponentElement(newComponent);
        }

        private void AddTepEmptyFolderRef(TepInstallationDefinition tepDefinition, XmlElement element)
        {
            // Ref elements need only a non-empty ReferenceId; whether the referenced object exists
            // is not checked here.
            string fileRefId = element.GetAttribute("ReferenceId");
            if (string.IsNullOrEmpty(fileRefId))
            {
                Logger.Instance.WriteErrorMessageToLog("Error creating EmptyFolderRef object from xml element ");
                tepDefinition.IsValidForInstalling = false;
                return;
            }

            // Create a TepEmptyFolderRef and add it to our list.
            var newComponent = new TepEmptyFolderRef(fileRefId);
            AddComponentElement(newComponent);
        }

        private void AddTepProgramShortcutRef(TepInstallationDefinition tepDefinition, XmlElement element)
        {
            string fileRefId = element.GetAttribute("ReferenceId");
            if (string.IsNullOrEmpty(fileRefId))
            {
                Logger.Instance.WriteErrorMessageToLog("Error creating ProgramShortcutRef object from xml element.");
                tepDefinition.IsValidForInstalling = false;
                return;
            }

            //create a program shortcut ref and add it to our list.
            TepProgramShortcutRef newComponent = new TepProgramShortcutRef(fileRefId);
            AddComponentElement(newComponent);
        }

        private void AddTepProgramShortcut(TepInstallationDefinition tepDefinition, XmlElement element)
        {
            //create a program shortcut and add it to our list.
            TepProgramShortcut programShortcut = TepProgramShortcut.CreateFromXmlElement(element);
            if (programShortcut == null)
            {
                Logger.Instance.WriteErrorMessageToLog("Error creating ProgramShortcut object from xml element.");
                tepDefinition.IsValidForInstalling = false;
                return;
            }
            // A duplicate shortcut id marks the definition as not installable, as the file and
            // folder collections do, but the reference is still added.
            if (tepDefinition.ShortcutDictionary.ContainsKey(programShortcut.ObjectId))
            {
                Logger.Instance.WriteErrorMessageToLog("Error - Shortcut Id is duplicated:", programShortcut.ObjectId);
                tepDefinition.IsValidForInstalling = false;
            }
            else
            {
                tepDefinition.ShortcutDictionary.Add(programShortcut.ObjectId, programShortcut);
            }

            // create a programshortcutref and add it to our list.
            var newComponent = new TepProgramShortcutRef(programShortcut.ObjectId);
            this.AddComponentElement(newComponent);
        }

        private void AddTepFileRef(TepInstallationDefinition tepDefinition, XmlElement element)
        {
            string fileRefId = element.GetAttribute("ReferenceId");
            if (string.IsNullOrEmpty(fileRefId))
            {
                Logger.Instance.WriteErrorMessageToLog("Error creating FileRef object from xml element ");
                tepDefinition.IsValidForInstalling = false;
                return;
            }
            TepFileRef newComponent = new TepFileRef(fileRefId);
            AddComponentElement(newComponent);
        }

        private void AddTepFile(TepInstallationDefinition tepDefinition, XmlElement element)
        {
            TepFile fileItem = TepFile.CreateFromXmlElement(element);
            if (fileItem == null)
            {
                Logger.Instance.WriteErrorMessageToLog("Error creating File object from xml element.");
                tepDefinition.IsValidForInstalling = false;
                return;
            }
            // As with folders, a false from Add clears the flag, but the file reference is still
            // stored on the component.
            tepDefinition.IsValidForInstalling &= tepDefinition.FileDictionary.Add(fileItem);

            //create a fileref object and add it to our list.
            TepFileRef newComponent = new TepFileRef(fileItem.ObjectId);
            AddComponentElement(newComponent);
        }

        private void AddComponentElement(TepComponentElementReference newElement)
        {
            this.componentElementRefsList.Add(newElement);
        }
    }
}
