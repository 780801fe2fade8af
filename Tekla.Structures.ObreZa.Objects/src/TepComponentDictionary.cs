/*
 * Keeps components keyed by their ObjectId and refuses duplicates. AddComponent throws on null.
 * When the id is already present, it logs, returns false and keeps the first component; otherwise
 * it stores the new one. TryGetComponent and enumeration read straight from the underlying
 * Dictionary, whose enumeration order is not defined.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
    /// <summary>
    /// Dictionary with all defined components. Wraps a dictionary of Id, TepComponent pairs.
    /// </summary>
    public class TepComponentDictionary : IEnumerable<KeyValuePair<string, TepComponent>>
    {
        private readonly Dictionary<string, TepComponent> componentDictionary = new Dictionary<string, TepComponent>();

        public bool AddComponent(TepComponent newComponent)
        {
            if (newComponent == null)
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepComponentDictionary", "AddComponent", "newComponent", false));
            }
            if (this.componentDictionary.ContainsKey(newComponent.ObjectId))
            {
                Logger.Instance.WriteErrorMessageToLog("Error - Component id is not unique:", newComponent.ObjectId);
                return false;
            }

            this.componentDictionary.Add(newComponent.ObjectId, newComponent);
            return true;
        }

        public bool TryGetComponent(string id, out TepComponent component)
        {
            // A null id makes Dictionary.TryGetValue throw ArgumentNullException instead of
            // returning false.
            return this.componentDictionary.TryGetValue(id, out component);
        }

        public IEnumerator<KeyValuePair<string, TepComponent>> GetEnumerator()
        {
            return this.componentDictionary.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.componentDictionary.GetEnumerator();
        }
    }
}
