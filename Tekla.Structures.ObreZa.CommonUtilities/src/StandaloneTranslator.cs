/*
 * Translates text keys that carry the "ObreZa." prefix. The first Translate call loads two
 * dictionaries once from the assembly's compiled WPF resources: one for the culture read from the
 * registry and an en-US fallback. A string lookup tries the primary dictionary and then the
 * fallback, and returns the prefixed key when neither has it. TranslateControlText builds on that
 * and returns the original text on a miss, and Translate(Control) walks a form's child controls
 * through tab pages, panels and group boxes. IsolateTranslator turns off every lookup, so inputs
 * come back unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Forms;
using Label = System.Windows.Forms.Label;

namespace Tekla.Structures.ObreZa.CommonUtilities
{
    /// <summary>
    /// Translates "ObreZa." keys using WPF resource dictionaries compiled into this assembly: the
    /// registry culture first, then en-US.
    /// </summary>
    public class StandaloneTranslator
    {
        /// <summary>
        /// When false, every method returns its input without loading any resources.
        /// </summary>
        private static bool localiserCanConnectToTeklaStructures = true;
        /// <summary>
        /// Created on the first string lookup made while translation is enabled.
        /// </summary>
        private static StandaloneTranslator instance;
        /// <summary>
        /// Entries for the registry culture; when that culture is en-US this holds the en-US
        /// entries.
        /// </summary>
        private Dictionary<string, string> translationDictionary;
        /// <summary>
        /// en-US entries, filled only when the registry culture is not en-US.
        /// </summary>
        private Dictionary<string, string> fallbackDictionary;
        private StandaloneTranslator()
        {
            this.translationDictionary = new Dictionary<string, string>();
            this.fallbackDictionary = new Dictionary<string, string>();

            this.PopulateTranslationDictionaries();
        }

        /// <summary>
        /// Get translation of string beginning "ObreZa." from local resource (.baml) file.
        /// </summary>
        /// <param name="stringToTranslate">The string to translate.</param>
        /// <returns>Translation if available, otherwise the string to translate.</returns>
        public static string Translate(string stringToTranslate)
        {
            if (!localiserCanConnectToTeklaStructures)
            {
                return stringToTranslate;
            }

            if (instance == null)
            {
                instance = new StandaloneTranslator();
            }

            string stringToLookup = stringToTranslate;
            // The input must not be null here. The prefix is added if absent, e.g. "Cancel" is
            // looked up as "ObreZa.Cancel".
            if (!stringToLookup.StartsWith("ObreZa."))
            {
                stringToLookup = "ObreZa." + stringToTranslate;
            }

            if (instance.translationDictionary.TryGetValue(stringToLookup, out var translated))
            {
                return translated;
            }

            // Try looking up the fallback dictionary in case the desired text can't be obtained.
            if (instance.fallbackDictionary.Count > 0 && instance.fallbackDictionary.TryGetValue(stringToLookup, out translated))
            {
                return translated;
            }

            // A miss returns the prefixed key, not the original input, so "Cancel" comes back as
            // "ObreZa.Cancel".
            return stringToLookup;
        }

        /// <summary>
        /// Translate controls added in a Visual Studio Designer.
        /// </summary>
        /// <param name="formControl">A form or other container.</param>
        public static void Translate(Control formControl)
        {
            if (formControl == null)
            {
                // A null control is logged as an error before the exception is thrown.
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage(nameof(StandaloneTranslator), nameof(Translate), nameof(formControl)));
            }

            formControl.Text = TranslateControlText(formControl.Text);
            TranslateControls(formControl.Controls);
        }

        /// <summary>
        /// Translate the text in the supplied control text of it begins "ObreZa.".
        /// </summary>
        /// <param name="originalText">The control's text.</param>
        /// <returns>The translation, else the original string.</returns>
        public static string TranslateControlText(string originalText)
        {
            if (string.IsNullOrEmpty(originalText) || !localiserCanConnectToTeklaStructures)
            {
                return originalText;
            }

            // Surrounding spaces are trimmed before the prefix is checked and added.
            var stringToLookUp = originalText.Trim();
            // Example: " OK " is trimmed to "OK" and looked up as "ObreZa.OK".
            if (!stringToLookUp.StartsWith("ObreZa."))
            {
                stringToLookUp = "ObreZa." + stringToLookUp;
            }

            var translated = Translate(stringToLookUp);
            // Translate returns the prefixed key on a miss, so comparing with that key detects it.
            // The untrimmed original is then returned, e.g. " OK " stays " OK ".
            if (stringToLookUp != translated)
            {
                return translated;
            }

            return originalText;
        }

        public static void IsolateTranslator()
        {
            // Nothing sets the flag back to true, so once called, translation stays off for the
            // process.
            localiserCanConnectToTeklaStructures = false;
        }

        private static void TranslateControls(IEnumerable controls)
        {
            // Types are compared exactly, so subclasses of these controls are skipped, and
            // LinkLabel needs its own branch. Children are visited only through TabControl pages,
            // Panel and GroupBox.
            foreach (Control control in controls)
            {
                if (control.GetType() == typeof(Label))
                {
                    var label = (Label)control;
                    label.Text = TranslateControlText(label.Text);
                }

                if (control.GetType() == typeof(LinkLabel))
                {
                    var label = (LinkLabel)control;
                    label.Text = TranslateControlText(label.Text);
                }

                if (control.GetType() == typeof(Button))
                {
                    var button = (Button)control;
                    button.Text = TranslateControlText(button.Text);
                }

                if (control.GetType() == typeof(CheckBox))
                {
                    var checkBox = (CheckBox)control;
                    checkBox.Text = TranslateControlText(checkBox.Text);
                }

                if (control.GetType() == typeof(TabControl))
                {
                    var tabControl = (TabControl)control;
                    tabControl.Text = TranslateControlText(tabControl.Text);
                    foreach (TabPage tabPage in tabControl.TabPages)
                    {
                        tabPage.Text = TranslateControlText(tabPage.Text);
                        TranslateControls(tabPage.Controls);
                    }
                }

                if (control.GetType() == typeof(Panel))
                {
                    var panel = (Panel)control;
                    panel.Text = TranslateControlText(panel.Text);
                    TranslateControls(panel.Controls);
                }

                if (control.GetType() == typeof(GroupBox))
                {
                    var groupBox = (GroupBox)control;
                    groupBox.Text = TranslateControlText(groupBox.Text);
                    TranslateControls(groupBox.Controls);
                }
            }
        }

        private static string GetLocaleResourceFileName()
        {
            // The registry culture, e.g. "en-US", gives "en-US.baml". Reading the registry may log
            // errors, and it falls back to en-US.
            return RegistryUtilities.GetTsCulture() + ".baml";
        }

        private static Dictionary<string, string> PopulateDictionaryFromResourceDictionary(IDictionary resource)
        {
            // Every key and value must be a string. Each key is paired with the value at the same
            // position, which relies on Keys and Values enumerating in the same order; IndexOf
            // scans the key list once per key.
            var keys = resource.Keys.Cast<string>().ToList();
            var values = resource.Values.Cast<string>().ToList();
            return keys.ToDictionary(x => x, x => values[keys.IndexOf(x)]);
        }

        private static Uri GetResourceUri(Assembly assembly, DictionaryEntry resource)
        {
            // Example: the resource "Locales/en-US.baml" becomes the relative URI "/<assembly
            // name>;component/Locales/en-US.xaml", the name LoadComponent expects.
            return new Uri("/" + assembly.GetName().Name + ";component/" + resource.Key.ToString().Replace(".baml", ".xaml"), UriKind.Relative);
        }

        private void PopulateTranslationDictionaries()
        {
            // Extract the appropriate culture resource dictionary from this assembly and use it to translate.
            var localeFileName = GetLocaleResourceFileName();
            var thisAssembly = typeof(StandaloneTranslator).Assembly;
            // The assembly's compiled WPF resources are stored under "<assembly
            // name>.g.resources". If they are absent, both dictionaries stay empty and every
            // lookup returns its key.
            using (var stream = thisAssembly.GetManifestResourceStream(thisAssembly.GetName().Name + ".g.resources"))
            {
                if (stream == null)
                {
                    return;
                }

#pragma warning disable S3553
                var resourceReader = new ResourceReader(stream);
                foreach (DictionaryEntry resourceItem in resourceReader)
                {
                    var resourceName = (string)resourceItem.Key;
                    if (resourceName == null || resourceName == string.Empty)
                    {
                        continue;
                    }

                    // The comparison ignores case. When the registry culture is en-US this branch
                    // takes the en-US file and the else-if never runs, so the fallback stays
                    // empty.
                    if (resourceName.Equals("Locales/" + localeFileName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        ResourceDictionary resource = System.Windows.Application.LoadComponent(GetResourceUri(thisAssembly, resourceItem)) as ResourceDictionary;
                        this.translationDictionary = PopulateDictionaryFromResourceDictionary(resource);
                    }
                    else if (resourceName.Equals("Locales/en-US.baml", StringComparison.CurrentCultureIgnoreCase))
                    {
                        ResourceDictionary resource = System.Windows.Application.LoadComponent(GetResourceUri(thisAssembly, resourceItem)) as ResourceDictionary;
                        this.fallbackDictionary = PopulateDictionaryFromResourceDictionary(resource);
                    }
                }
#pragma warning restore S3553
            }
        }
    }
}
