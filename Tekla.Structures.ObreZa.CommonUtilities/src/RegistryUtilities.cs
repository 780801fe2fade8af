/*
 * Reads per-user Tekla Structures settings from the 64-bit view of HKEY_CURRENT_USER. The key path
 * is built from the calling assembly's major and minor version, with an optional " Daily" suffix.
 * Each reader falls back to a default when a key or value is missing or an exception is thrown,
 * and exceptions are also logged.
 */
using System;
using System.Reflection;

namespace Tekla.Structures.ObreZa.CommonUtilities
{
    using Microsoft.Win32;

    public static class RegistryUtilities
    {
        /// <summary>
        /// Root used for versions before 2019; GetTsCulture chooses between this root and the newer
        /// one by major version.
        /// </summary>
        private const string currentUserRegistryPathOld = "Software\\Brimeto\\TeklaStructures\\";

        private const string currentUserRegistryPath2019AndNewer = "Software\\Brimeto\\Tekla Structures\\";

        public static string GetTsCulture()
        {
            try
            {
                // The calling assembly's version picks the key, so the result depends on which
                // assembly makes the call.
                Version assemblyVersion = Assembly.GetCallingAssembly().GetName().Version;
                string teklaRegistryVersionKey = GetRegistryVersionKeyName(assemblyVersion);

                using var rkRoot = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);

                // Example: version 2018.1 gives "Software\Brimeto\TeklaStructures\2018i\Settings",
                // and 2021.0 gives "Software\Brimeto\Tekla Structures\2021.0\Settings".
                var path = (assemblyVersion.Major < 2019 ? currentUserRegistryPathOld : currentUserRegistryPath2019AndNewer) + teklaRegistryVersionKey + "\\Settings";

                var rk_SubKey = rkRoot.OpenSubKey(path);
                // If the release key is missing, the same path with " Daily" after the version is
                // tried. If neither exists, an error is logged and en-US is returned.
                if (rk_SubKey == null)
                {
                    // Maybe Daily build
                    path = (assemblyVersion.Major < 2019 ? currentUserRegistryPathOld : currentUserRegistryPath2019AndNewer) + teklaRegistryVersionKey + " Daily\\Settings";
                    rk_SubKey = rkRoot.OpenSubKey(path);
                    if (rk_SubKey == null)
                    {
                        Logger.Instance.WriteErrorMessageToLog("Error - unable to find the current language setting for this version of Tekla Structures - using en-US");
                        return "en-US";
                    }
                }

                using (rk_SubKey)
                {
                    var result = rk_SubKey.GetValue("Culture");
                    // A missing "Culture" value also gives en-US, but nothing is logged.
                    return result != null ? result.ToString() : "en-US";
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - exception thrown when trying to read Tekla Structures culture setting from registry");
                Logger.Instance.WriteExceptionToLog(ex);
            }

            return "en-US"; // Default
        }

        public static bool GetIgnoreEvents(bool isDailyBuild)
        {
            bool ignoreEvents = false; // Default.

            try
            {
                Version assemblyVersion = Assembly.GetCallingAssembly().GetName().Version;
                string teklaRegistryVersionKey = GetRegistryVersionKeyNameWithBuildInfo(assemblyVersion, isDailyBuild);

                using var rkRoot = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                // Always uses the 2019-and-newer root, with a "Major.Minor" version key plus "
                // Daily" when requested.
                using var rk_SubKey = rkRoot.OpenSubKey(currentUserRegistryPath2019AndNewer + teklaRegistryVersionKey + "\\Settings");

                if (rk_SubKey != null)
                {
                    var val = rk_SubKey.GetValue("Tracking.IgnoreEvents");
                    // The stored text must parse as a boolean ("True" or "False", any case).
                    // Anything else throws, which is logged, and false is returned.
                    ignoreEvents = val != null ? bool.Parse(val.ToString()) : ignoreEvents;
                    return ignoreEvents;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - exception thrown when trying to read Tekla Structures tracking setting from registry");
                Logger.Instance.WriteExceptionToLog(ex);
            }

            return ignoreEvents;
        }

        public static string GetAccountTeklaEndPointUrl(bool isDailyBuild)
        {
            string endpointUrl = "";
            try
            {
                Version assemblyVersion = Assembly.GetCallingAssembly().GetName().Version;
                string teklaRegistryVersionKey = GetRegistryVersionKeyNameWithBuildInfo(assemblyVersion, isDailyBuild);

                using var rkRoot = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                using var rk_SubKey = rkRoot.OpenSubKey(currentUserRegistryPath2019AndNewer + teklaRegistryVersionKey + "\\Settings");

                // A missing key or value gives an empty string.
                var result = rk_SubKey?.GetValue("AccountTeklaCom.EndpointUrl");
                endpointUrl = result != null ? result.ToString() : "";
                return endpointUrl;
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteErrorMessageToLog("Error - exception thrown when trying to read Tekla Structures ATC setting from registry");
                Logger.Instance.WriteExceptionToLog(ex);
            }

            return endpointUrl;
        }       

        /// <summary>
        /// Examples: 2099.1 gives "Next", 2018.0 gives "2018", 2017.1 gives "2017i", and 2021.0
        /// with any build gives "2021.0".
        /// </summary>
        internal static string GetRegistryVersionKeyName(Version assemblyVersionIn)
        {
            // Deliberately losing the build number info to work around possible problems with daily build version numbers.
            var assemblyVersion = new Version(assemblyVersionIn.Major, assemblyVersionIn.Minor);

            // Handle Tekla.Structures.Major version "2099" for development!
            if (assemblyVersion == new Version(2099, 1))
            {
                return "Next";
            }

            if (assemblyVersionIn.Major <= 2018)
            {
                return assemblyVersion.Major +
                       (assemblyVersion.Minor == 0 ? string.Empty : "i");
            }

            return assemblyVersion.ToString();
        }

        internal static string GetRegistryVersionKeyNameWithBuildInfo(Version assemblyVersion, bool isDailyBuild)
        {
            // Example: 2023.0 with isDailyBuild gives "2023.0 Daily", without the pre-2019 "i"
            // form.
            return assemblyVersion.Major + "." + assemblyVersion.Minor +
                   (isDailyBuild ? " Daily" : string.Empty);
        }
    }
}
