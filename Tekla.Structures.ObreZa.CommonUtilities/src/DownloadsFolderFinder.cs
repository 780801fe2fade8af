/*
 * Asks the Windows shell for a known folder's path through a native call and returns it only when
 * the call succeeds and the directory exists on disk; in every other case the caller gets null.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Tekla.Structures.ObreZa.CommonUtilities
{
    public static class DownloadsFolderFinder
    {
        /// <summary>
        /// The Guid is marshalled by pointer and the out string as a Unicode path, which is the
        /// form this shell function takes.
        /// </summary>
        [DllImport("Shell32.dll", EntryPoint = "SHGetKnownFolderPath", CharSet = CharSet.Unicode)]
#pragma warning disable S3060 // "is/as" should not be used with "sealed" types
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, IntPtr token, out string ppszPath);
#pragma warning restore S3060 // "is/as" should not be used with "sealed" types

        public static string GetDownloadsPath()
        {
            // A non-negative HRESULT means success, but the path is still checked with
            // Directory.Exists so that a folder that is reported but absent also gives null.
            if (SHGetKnownFolderPath(
                new Guid("{374DE290-123F-4565-9164-39C4925E467B}"),
                0x4000u,
                IntPtr.Zero,
                out string pPath) >= 0 && Directory.Exists(pPath))
            {
                return pPath;
            }
            else
            {
                return null;
            }
        }
    }
}
