// Stand-in for the API of the host program, Tekla Structures (a CAD system that is not rebuilt
// here): only the members that Translator calls. There is no host installation, so no
// localization file is found and no setting is known.
namespace Tekla.Structures.Dialog
{
    public class Localization
    {
        public string Language { get; set; }

        public void LoadFile(string filePath)
        {
        }

        public string GetText(string text)
        {
            return text;
        }
    }

    public static class StructuresInstallation
    {
        public static string GetLocalizationFile(string fileName)
        {
            return null;
        }
    }
}

namespace Tekla.Structures.Datatype
{
    public static class Settings
    {
        public static bool TryGetValue(string name, out object value)
        {
            value = null;
            return false;
        }
    }
}
