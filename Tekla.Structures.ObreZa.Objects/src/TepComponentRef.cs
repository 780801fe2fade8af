/*
 * Turns ComponentRef elements of a TEP definition into references that hold only an id, and
 * installs one by finding that id in the installer's ComponentDictionary and running the matching
 * component's Install. Reading never fails on a bad element; an unknown id shows up only at
 * install time, as false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
    public class TepComponentRef : TepComponentElementReference
    {
        internal TepComponentRef(string objectId) : base(objectId)
        {
        }

        public static IEnumerable<TepComponentRef> ReadComponentRefsFromXml(XmlNodeList xmlNodes)
        {
            if (xmlNodes == null)
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepComponentRef", "ReadComponentRefsFromXml", "xmlNodes", false));
            }

            var newComponentList = new List<TepComponentRef>();

            // OfType, unlike Cast, drops non-element nodes instead of throwing.
            foreach (XmlElement xmlElement in xmlNodes.OfType<XmlElement>())
            {
                // Nodes that are not ComponentRef elements, such as comments, or that have no
                // attributes or no ReferenceId, are skipped without any error.
                if (xmlElement != null && xmlElement.Name == "ComponentRef" && xmlElement.HasAttributes)
                {
                    var componentRefObject = CreateFromXmlElement(xmlElement);
                    // A null result means the ReferenceId attribute was missing or empty; it is
                    // dropped without marking any definition invalid.
                    if (componentRefObject != null)
                    {
                        newComponentList.Add(componentRefObject);
                    }
                }
            }
            return newComponentList;
        }

        public override bool Install(TepInstaller unpacker)
        {
            if (unpacker == null)
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepComponentRef", "Install", "unpacker", false));
            }
            TepComponent component;
            // A reference to an id that is not defined counts as a failed install.
            if (unpacker.InstallationDefinition.ComponentDictionary.TryGetComponent(this.ReferencedObjectId, out component))
            {
                // A null entry found under the id also gives false rather than throwing.
                return component?.Install(unpacker) ?? false;
            }
            return false;
        }

        private static TepComponentRef CreateFromXmlElement(XmlElement element)
        {
            // GetAttribute returns an empty string, not null, when the attribute is absent.
            string objectId = element.GetAttribute("ReferenceId");
            return string.IsNullOrEmpty(objectId) ? null : new TepComponentRef(objectId);
        }
    }
}
