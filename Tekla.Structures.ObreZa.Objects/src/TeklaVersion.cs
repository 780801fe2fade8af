using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa
{
    /// <summary>
    /// Represents a TeklaStructures version in a standardized format.
    /// There are 3 acceptable string formats for initializing a version, with or without user input:
    /// "major minor" ie "2016 0" or "2017 1"
    /// "major i" ie "2017 i" , "major" ie "2017"  -- these are due to the annual naming conventions employed by Tekla
    /// "work_in_progress" -  "Work" or "Next"  -- considered to be the "latest" version even if not installed yet.
    /// </summary>
    public sealed class TeklaVersion : IEquatable<TeklaVersion>
    {
        private readonly Version version;
        /// <summary>
        /// 2099.1 is the internal value that "Work", "Next" and "99.1" all parse to, so it ranks
        /// above every real release.
        /// </summary>
        public static readonly TeklaVersion HighestTepCompatibleVersion = new TeklaVersion(2099, 1);
        public static readonly TeklaVersion LowestFileWildcardCompatibleVersion = new TeklaVersion(2016, 1);
        private static readonly TeklaVersion LowestTepCompatibleVersion = new TeklaVersion(2016, 0); //TEPs are not compatible with 2015.1 etc

        public TeklaVersion(string inputString)
        {
            if (string.IsNullOrWhiteSpace(inputString))
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TeklaVersion", "TeklaVersion constructor", "inputString", true));
            }
            string versionStringToParse = inputString;
            // These checks use inputString, not the trimmed or rewritten string, so "Work " with a
            // trailing space is not matched.
            if (inputString.Equals("Work", StringComparison.CurrentCultureIgnoreCase) ||
                 inputString.Equals("Next", StringComparison.CurrentCultureIgnoreCase) ||
                 inputString.Equals("99.1", StringComparison.CurrentCultureIgnoreCase)) //in case someone calls us with both 99.1 and 2099.1
            {
                versionStringToParse = "2099.1";
            }

            if (inputString.Equals("160.0", StringComparison.CurrentCultureIgnoreCase))
            {
                versionStringToParse = "2016.0";
            }

            // First standardize the input string into a useful format to create the version object.
            // Remove any parts of the string following 'release candidate', e.g. 'release candidate", 'Release Candidate 2':
            int index = versionStringToParse.IndexOf("Release Candidate", StringComparison.CurrentCultureIgnoreCase);
            // The check is index > 0, not >= 0, so a string that starts with "Release Candidate"
            // is left as it is and will fail to parse.
            if (index > 0)
            {
                versionStringToParse = versionStringToParse.Substring(0, index).Trim();
            }

            //handle things like "2017 i" --  string.replace("i", ".1") doesn't work for "winter"
            if (versionStringToParse.EndsWith("i", StringComparison.CurrentCultureIgnoreCase))
            {
                index = versionStringToParse.IndexOf("i", StringComparison.CurrentCultureIgnoreCase);
                // Example: "2017 i" becomes "2017.1". "winter" also ends in "i", but its prefix is
                // not all digits, so it is left unchanged.
                if (index > 0 && versionStringToParse.Substring(0, index).Trim().All(Char.IsDigit)) //only if "2017" or "2016" - not "winter" etc
                {
                    versionStringToParse = versionStringToParse.Substring(0, index).Trim() + ".1";
                }
            }

            // The space form "major minor", for example "2016 0", becomes "2016.0".
            versionStringToParse = versionStringToParse.Replace(' ', '.');

            // An empty string passes All, so an input that was only "Release Candidate..." trimmed
            // down would become ".0" and throw here.
            if (versionStringToParse.All(Char.IsDigit)) //string is only a number - the input could be something like 2016 or 2099 - must turn it into '2016.0' or '2099.0' for Version to parse it
            {
                versionStringToParse = versionStringToParse + ".0";
            }

            // This throws on text it cannot parse, unlike TryParse, which returns false.
            Version versionFromString = new Version(versionStringToParse);

            // Set the desired major and minor values.  There can't be any data in revision or build, so don't bother to include them
            this.version = new Version(versionFromString.Major, versionFromString.Minor);
        }

        /// <summary>
        /// Creates a TeklaVersion based on explicit major and minor numbers.
        /// </summary>
        public TeklaVersion(int major, int minor)
        {
            // 160.0 is stored as 2016.0, the same mapping as the string "160.0".
            if (major == 160 && minor == 0)
            {
                this.version = new Version(2016, 0);
                return;
            }
            this.version = new Version(major, minor);
        }

        /// <summary>
        /// Tries to return a TeklaVersion from a string containing major / minor version numbers.
        /// </summary>
        /// <param name="stringToParse">A string containing major / minor version numbers.</param>
        /// <param name="versionObject">Output - A TeklaVersion object initialized from the input string.</param>
        /// <returns>True if successful, false on error.</returns>
        public static bool TryParse(string stringToParse, out TeklaVersion versionObject)
        {
            versionObject = null;
            if (string.IsNullOrWhiteSpace(stringToParse))
            {
                Logger.Instance.WriteNullParameterErrorMessage("TeklaVersion", "TryParse", "stringToParse", true);
                return false;
            }
            string trimmedStringToParse = stringToParse.Trim();
            // Unlike the constructor, this does not map "Work", "Next" or "Release Candidate", so
            // those strings return false.
            if (trimmedStringToParse.All(Char.IsDigit)) //string is only a number - the inputs can be something like '2016' or '2099' - must turn it into '2016.0' or '2099.0' for Version to parse it
            {
                trimmedStringToParse += ".0";
            }

            Version versionFromString;
            if (!Version.TryParse(trimmedStringToParse, out versionFromString))
            {
                Logger.Instance.WriteErrorMessageToLog(string.Format("Error creating TeklaVersion from string value - the version string {0} is invalid.", trimmedStringToParse));
                return false;
            }
            // Going through the int constructor keeps the 160.0 to 2016.0 mapping.
            versionObject = new TeklaVersion(versionFromString.Major, versionFromString.Minor);

            return true;
        }

        /// <summary>
        /// Returns the higher of two versions.
        /// </summary>
        /// <returns>The higher of the versions provided.</returns>
        public static TeklaVersion GetHighestVersion(TeklaVersion firstVersion, TeklaVersion secondVersion)
        {
            if (firstVersion == null || secondVersion == null)
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParametersErrorMessage("TeklaVersion", "GetHighestVersion", new List<string> { "firstVersion", "secondVersion" }));
            }
            // When the two versions are equal, secondVersion is returned.
            if (firstVersion.version > secondVersion.version)
            {
                return firstVersion;
            }
            return secondVersion;
        }

        /// <summary>
        /// Only the lower bound is checked; the instance method also checks the 2099.1 upper bound.
        /// </summary>
        public static bool IsTepCompatibleVersion(TeklaVersion versionToTest)
        {
            return versionToTest >= LowestTepCompatibleVersion;
        }

        #region Comparison operators

        public static bool operator ==(TeklaVersion version1, TeklaVersion version2)
        {
            if (ReferenceEquals(version1, version2))
            {
                return true;
            }
            if ((object)version1 == null || (object)version2 == null)
            {
                return false;
            }

            return Equals(version1.version, version2.version);
        }

        public static bool operator !=(TeklaVersion version1, TeklaVersion version2)
        {
            return !(version1 == version2);
        }

        public static bool operator >=(TeklaVersion version1, TeklaVersion version2)
        {
            // A null version ranks below every non-null one; two nulls count as equal.
            if(ReferenceEquals(version1, version2) || (version1 != null && version2 == null))
            {
                return true;
            }
            if (version1 == null) //and version2 not null
            {
                return false;
            }

            return version1.version >= version2.version;
        }

        public static bool operator <=(TeklaVersion version1, TeklaVersion version2)
        {
            if (ReferenceEquals(version1, version2) || (version1 == null && version2 != null))
            {
                return true;
            }
            if (version2 == null) //and version1 not null
            {
                return false;
            }

            return version1.version <= version2.version;
        }

        public static bool operator >(TeklaVersion version1, TeklaVersion version2)
        {
            if (ReferenceEquals(version1, version2) || (version1 == null && version2 != null))
            {
                return false;
            }
            if (version2 == null) //and version1 not null
            {
                return true;
            }

            return version1.version > version2.version;
        }

        public static bool operator <(TeklaVersion version1, TeklaVersion version2)
        {
            if (ReferenceEquals(version1, version2) || (version1 != null && version2 == null))
            {
                return false;
            }
            if (version1 == null) //and version2 not null
            {
                return true;
            }

            return version1.version < version2.version;
        }

        public static implicit operator string(TeklaVersion version)
        {
            // A null version converts to an empty string instead of throwing.
            return version?.ToString() ?? string.Empty;
        }
        #endregion

        public override string ToString()
        {
           return version.ToString();
        }

        /// <summary>
        /// Equals method override needed to use of TeklaVersion with HashSet/Dictionary
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            TeklaVersion teklaVersion = obj as TeklaVersion;

            //reference default equality implementation
            if (teklaVersion == null)
            {
                return false;
            }

            //use our equality operator
            return this == teklaVersion;
        }

        /// <summary>
        /// Equals method override needed to use of TeklaVersion with HashSet/Dictionary
        /// </summary>
        public bool Equals(TeklaVersion other)
        {
            //reference default equality implementation
            if (other == null)
            {
                return false;
            }

            //use our equality operator
            return this == other;
        }

        /// <summary>
        /// GetHashCode method override needed to use of TeklaVersion with HashSet/Dictionary
        /// </summary>
        public override int GetHashCode()
        {
            if (version == null)
            {
                return 0;
            }
            return version.GetHashCode();
        }

        /// <summary>
        /// Return a string representation of the version in the format used by the TEP custom property (e.g 1999 for 1999.0 or 2016i for 2016.1)
        /// </summary>
        public string GetDescriptiveString()
        {
            // Only minor 0 or 1 can be written; for example, 2017.2 throws.
            if (this.version.Minor != 0 && this.version.Minor != 1)
            {
                throw new InvalidOperationException(string.Format("Cannot convert version {0} to a descriptive string - expected minor version 0 or 1 only.", this.version));
            }
            // Example: 2017.0 gives "2017" and 2017.1 gives "2017i".
            string descriptiveString = this.version.Minor == 0 ? this.version.Major.ToString() : this.version.Major.ToString() + "i";

            if (descriptiveString == "2099i") //we use 2099.1 internally to represent "work" -- but the TEP CP should say "latest" (EW-6637)
            {
                return "latest";
            }

            return descriptiveString;
        }

        /// <summary>
        /// Determines if this instance of TeklaVersion is equal to or between two other versions.
        /// (inclusive of bounds)
        /// </summary>
        public bool IsWithinRange(TeklaVersion minVersion, TeklaVersion maxVersion)
        {
            if (minVersion == null || maxVersion == null)
            {
                return false;
            }

            // The bounds may be given in either order and are swapped before the check.
            if (minVersion.version > maxVersion.version)
            {
                Swap(ref minVersion, ref maxVersion);
            }

            return this.version >= minVersion.version && this.version <= maxVersion.version;
        }

        public bool IsTepCompatibleVersion()
        {
            return this >= LowestTepCompatibleVersion && this <= HighestTepCompatibleVersion;
        }

        public bool IsFileWildcardCompatibleVersion()
        {
            return this >= LowestFileWildcardCompatibleVersion;
        }

        private static void Swap(ref TeklaVersion minVersion, ref TeklaVersion maxVersion)
        {
            TeklaVersion tempVersion = maxVersion;
            maxVersion = minVersion;
            minVersion = tempVersion;
        }
    }
}
