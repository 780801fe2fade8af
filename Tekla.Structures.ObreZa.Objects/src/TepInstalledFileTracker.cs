using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
    /// <summary>
    /// This class tracks the files that have been installed in order to able to perform an uninstall.
    /// </summary>
    /// <remarks>
    /// This class tracks files that have been installed and archives the previous files that were there so they can be restored if needed.
    /// It creates a log file to keep track of all the files that have been installed in order to do this.
    /// </remarks>
    public class TepInstalledFileTracker
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TepInstalledFileTracker"/> class.
        /// </summary>
        /// <param name="currentProduct">The Product</param>
        public TepInstalledFileTracker(TepProduct currentProduct)
        {
            this.Product = currentProduct;
            // Each tuple holds, in order, backup path, target path, checksum and the shared flag.
            this.FileList = new List<Tuple<string, string, string, bool>>();
            this.FolderList = new List<string>();
        }

        /// <summary>
        /// Gets a list of tuples containing backup path, target path, checksum and shared flag of the installed files.
        /// </summary>
        public IList<Tuple<string, string, string, bool>> FileList { get; private set; }

        /// <summary>
        /// Gets a list of folders that have been created during the installation.
        /// </summary>
        public IList<string> FolderList { get; private set; }

        /// <summary>
        /// Gets or sets the product linked with these file records.
        /// </summary>
        private TepProduct Product { get; set; }

        /// <summary>
        /// Add a record which can be used to undo the install process should we need to.
        /// </summary>
        /// <param name="backupFilePath">The path save any old file being overwritten.</param>
        /// <param name="targetFilePath">The target path of a installed file.</param>
        /// <param name="checkSum">The checksum of the file that was installed.</param>
        /// <param name="shared">Indicates if the file install is shared with a parallel TEP install. If it is then the file is not to be removed during uninstallation.</param>
        public void AddFileRecord(string backupFilePath, string targetFilePath, string checkSum, bool shared)
        {
            var newRecord = new Tuple<string, string, string, bool>(backupFilePath, targetFilePath, checkSum, shared);

            this.FileList.Add(newRecord);
        }

        /// <summary>
        /// Add a folder record, this is for tracking the folders created by a folder in the Tep definition.
        /// </summary>
        /// <param name="folderPath">The path of the created record.</param>
        public void AddFolderRecord(string folderPath)
        {
            this.FolderList.Add(folderPath);
        }

        /// <summary>
        /// Tests if a file being installed has already been installed, this is needed to avoid backing up files that were created during a previous install.
        /// </summary>
        /// <param name="targetFilePath">The destination path of the file being tested.</param>
        /// <returns>True if the file was previously recorded in the records.</returns>
        public bool FileIsAlreadyInstalled(string targetFilePath)
        {
            // Target paths are compared exactly, so paths that differ only in case or separators
            // count as different files.
            return this.FileList.Any(record => record.Item2 == targetFilePath);
        }

        /// <summary>
        /// Writes the file then folder lists in the xml format needed for the uninstallation process to read.
        /// </summary>
        /// <param name="filePath">The path to write the file to.</param>
        /// <returns>True if the record was written; write errors are logged and return false.</returns>
        public bool WriteUninstallRecordToXmlFile(string filePath)
        {
            Logger.Instance.WriteMessageToLog("Writing installed file list to:", filePath);

            try
            {
                var settings = new XmlWriterSettings { Indent = true };
                // An existing file at the path is overwritten; any failure is logged and returns
                // false.
                using (var writer = XmlWriter.Create(filePath, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("TEP_Installed_File_Record");

                    // Store the date and time this TEP was installed - used for sorting when presenting the Visual Studio package install uninstall window.
                    writer.WriteAttributeString("InstalledDate", DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc).ToString("O"));
                    this.Product.WriteXmlRecord(writer);
                    // This closes the Product element, which WriteXmlRecord leaves open, so
                    // InstalledFiles and InstalledFolders are written inside the root after it.
                    writer.WriteEndElement();

                    writer.WriteStartElement("InstalledFiles");
                    foreach (var fileRecord in this.FileList)
                    {
                        WriteFileRecordToXml(writer, fileRecord);
                    }

                    writer.WriteEndElement();

                    writer.WriteStartElement("InstalledFolders");
                    foreach (var folderRecord in this.FolderList)
                    {
                        WriteFolderRecordToXml(writer, folderRecord);
                    }

                    writer.WriteEndElement();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteExceptionToLog(ex);
                Logger.Instance.WriteErrorMessageToLog("Error writing uninstall log data for files.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the specified file install record to xml using the XmlWriter provided.
        /// </summary>
        /// <param name="writer">The XmlWriter.</param>
        /// <param name="fileRecord">The particular file record to write.</param>
        private static void WriteFileRecordToXml(XmlWriter writer, Tuple<string, string, string, bool> fileRecord)
        {
            writer.WriteStartElement("File");
            writer.WriteElementString("InstalledFile", fileRecord.Item2);
            writer.WriteElementString("CheckSum", fileRecord.Item3);
            // BackupFile is written only when a backup was made, and Shared only when true;
            // readers must treat a missing element as none or false.
            if (!string.IsNullOrEmpty(fileRecord.Item1))
            {
                writer.WriteElementString("BackupFile", fileRecord.Item1);
            }

            if (fileRecord.Item4)
            {
                writer.WriteElementString("Shared", "true");
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes the specified folder install record to xml using the XmlWriter provided.
        /// </summary>
        /// <param name="writer">The XmlWriter.</param>
        /// <param name="folderPath">The particular folder path to write.</param>
        private static void WriteFolderRecordToXml(XmlWriter writer, string folderPath)
        {
            writer.WriteStartElement("Folder");
            writer.WriteElementString("InstalledFolder", folderPath);
            writer.WriteEndElement();
        }
    }
}
