/*
 * Holds a file path written with %-delimited parameters and turns it into a part URI under
 * SOURCEDIR inside a package, or back into a readable string. CreateCompatiblePartUri wraps
 * PackUriHelper.CreatePartUri and is also used by the signature handler to build the origin
 * relationships URI.
 */
using System;
using System.IO;
using System.IO.Packaging;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
	public class TepPath
	{
		private readonly string parameterisedPath;

		public TepPath(string path)
		{
			this.parameterisedPath = path;
		}

		public string ParameterisedPath
		{
			get { return this.parameterisedPath; }
		}

		/// <summary>
		/// Returns the path up to its last backslash, ignoring trailing backslashes; for example,
		/// "%D%\sub\file.dll" gives "%D%\sub".
		/// </summary>
		public string ParameterisedDirectory
		{
			get
			{
				string pathWithoutFileName = this.parameterisedPath.TrimEnd(new[] { '\\' });
				int index = pathWithoutFileName.LastIndexOf('\\');
				if (index > 0)
				{
					return pathWithoutFileName.Substring(0, index);
				}

				// With no backslash, or one only at the first character, the original path is
				// returned untrimmed; for example, "file.dll" gives "file.dll".
				return this.parameterisedPath;
			}
		}

		public static bool ValidData(string sourcePath)
		{
			return true;
		}

        /// <summary>
        /// Unlike the instance overload, this one throws ArgumentNullException for a null, empty or
        /// whitespace path.
        /// </summary>
        public static Uri GetLocationUri(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepPath", "GetLocationUri", "filePath", true));
            }

            // Percent signs are stripped so that a parameter such as "%D%" becomes a plain segment
            // "D".
            string validFilePath = filePath.Replace("%", string.Empty);
            // SOURCEDIR is joined with a backslash, and the whole string is escaped so its
            // backslashes and spaces become escape sequences rather than URI syntax; CreatePartUri
            // then makes it an absolute part URI starting with "/".
            return CreateCompatiblePartUri(new Uri(Uri.EscapeDataString(Path.Combine("SOURCEDIR", validFilePath)), UriKind.Relative));
        }

		public Uri GetLocationUri()
		{
			string validFilePath = this.parameterisedPath.Replace("%", string.Empty);
			return CreateCompatiblePartUri(new Uri(Uri.EscapeDataString(Path.Combine("SOURCEDIR", validFilePath)), UriKind.Relative));
		}

		public string GetLocationUriString()
		{
			// Drops the leading "/" of the part URI and turns the escape sequences back into
			// characters, giving a path such as "SOURCEDIR\D\a b.dll".
			return Uri.UnescapeDataString(this.GetLocationUri().ToString().TrimStart(new[] { '/' }));
		}

		internal static Uri CreateCompatiblePartUri(Uri uri)
		{
			return PackUriHelper.CreatePartUri(uri);
		}
	}
}
