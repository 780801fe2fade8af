/*
 * Builds name-to-folder pairs for output path bindings. It covers the desktop, the environments
 * root under the given data folder, one "<name>EnvFolder" pair for each SupportedEnvironments
 * entry, and the common extensions folder, in that order. The desktop comes from a replaceable
 * IEnvironmentWrapper, and a fixed substitute path is used when that lookup gives nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Tekla.Structures.ObreZa.CommonUtilities
{
    public static class TepOutputPathBindingResolver
    {
        /// <summary>
        /// Each entry becomes "&lt;entry&gt;EnvFolder" pointing to environments\&lt;entry&gt;. An
        /// entry that appears twice, as "default" does, yields its pair twice.
        /// </summary>
        public static readonly string[] SupportedEnvironments =
        {
            "default",
            "usmet",
            "usimp",
            "uk",
            "taiwan",
            "switzerland",
            "sweden",
            "spain",
            "southamerica",
            "southafrica",
            "se_asia",
            "russia",
            "portugal",
            "poland",
            "norway",
            "netherlands_enu",
            "netherlands",
            "middle_east",
            "korea",
            "japan",
            "italy",
            "india",
            "hungary",
            "greece",
            "germany",
            "france",
            "finland",
            "denmark",
            "default",
            "czech",
            "common",
            "china",
            "brazil",
            "austria",
            "australasia",
            "usa",
            "canada",
            "rentalineuropean",
        };

        // This path is used if desktop cannot be resolved.
        public static readonly string VirtualDesktopSubstitutePath = "c:\\34CC2BA4-DD97-4E28-985F-85B329ADA7DD";

        /// <summary>
        /// Used only to look up the desktop folder; SetEnvironmentWrapper replaces it.
        /// </summary>
        private static IEnvironmentWrapper environmentWrapper = new EnvironmentWrapper();

        public static IEnumerable<Tuple<string, string>> GetBindingPaths(string targetTeklaVersionDataDir)
        {
            var returnedPaths = new List<Tuple<string, string>>
            {
                new Tuple<string, string>("Desktop", GetDeskTopFolder()),
                new Tuple<string, string>("ENVDIR", Path.Combine(targetTeklaVersionDataDir, "environments")),
            };

            foreach (var env in SupportedEnvironments)
            {
                returnedPaths.Add(new Tuple<string, string>(env.Trim() + "EnvFolder", Path.Combine(targetTeklaVersionDataDir, "environments", env)));
            }

            returnedPaths.Add(new Tuple<string, string>("DefaultExtensionsDir", Path.Combine(targetTeklaVersionDataDir, "environments\\common\\extensions")));

            return returnedPaths;
        }

        // For unit testing only.
        internal static void SetEnvironmentWrapper(IEnvironmentWrapper wrapper)
        {
            environmentWrapper = wrapper;
        }

        private static string GetDeskTopFolder()
        {
            var folder = environmentWrapper.GetEnvironmentSpecialFolder(Environment.SpecialFolder.DesktopDirectory);
            // A null, empty or whitespace-only result falls back to VirtualDesktopSubstitutePath.
            if (!string.IsNullOrWhiteSpace(folder))
            {
                return folder;
            }

            return VirtualDesktopSubstitutePath;
        }
    }
}
