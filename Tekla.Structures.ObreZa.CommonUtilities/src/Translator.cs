namespace Tekla.Structures.ObreZa.CommonUtilities
{
    using System.IO;
    using Dialog;
    using Datatype;

    /// <summary>
    /// Translates text through the application's localization file. It stays inactive unless a flag
    /// is set, and nothing shown sets that flag.
    /// </summary>
    public static class Translator
    {
        private static Localization localization;

        /// <summary>
        /// Defaults to false, and only IsolateTranslator writes this field, so GetText returns its
        /// input unchanged.
        /// </summary>
        private static bool localiserCanConnectToTeklaStructures;

        private static Localization Localization
        {
            get
            {
                if (localization == null)
                {
                    // Extract the appropriate language resource file for this assembly in order to use it in whatever application it's loaded into.
                    var tefLanguageFilePath = StructuresInstallation.GetLocalizationFile("ObreZa.ail");
                    // When the file is missing, null is returned and the next access tries to load
                    // it again.
                    if (!File.Exists(tefLanguageFilePath))
                    {
                        // Maybe this is being run in unit tests.
                        return localization;
                    }

                    localization = new Localization();
                    localization.LoadFile(tefLanguageFilePath);
                    // If the "language" setting is absent, the default is "enu".
                    localization.Language = Settings.TryGetValue("language", out var result) ? result.ToString() : "enu";
                }

                return localization;
            }
        }

        /// <summary>
        /// Get translation of string beginning "ObreZa." from Tekla's Language (.ail) file.
        /// </summary>
        /// <param name="theStringToTranslate">The string to translate.</param>
        /// <returns>Translation if available, otherwise the string to translate.</returns>
        public static string GetText(string theStringToTranslate)
        {
            if (!localiserCanConnectToTeklaStructures || Localization == null)
            {
                return theStringToTranslate;
            }

            return Localization.GetText(theStringToTranslate);
        }

        public static void IsolateTranslator()
        {
            localiserCanConnectToTeklaStructures = false;
        }
    }
}
