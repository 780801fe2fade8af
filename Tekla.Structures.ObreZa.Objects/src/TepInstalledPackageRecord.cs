using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Media.Imaging;

namespace Tekla.Structures.ObreZa.Objects
{
    /// <summary>
    /// This class stores the details of an installed TEP.
    /// The class is used for listing installed TEPs in the visual studio tools - remove program dialog.
    /// </summary>
    public class TepInstalledPackageRecord : TepPackageRecord
    {
        // Set as readonly to prevent possibility that arbitrary value could be injected into the field by the 
        // Remove Programs dialog which is a third party element to the TEP.
        private readonly DateTime installedDateTime;

        /// <summary>
        /// Initializes a new instance of the <see cref="TepInstalledPackageRecord"/> class.
        /// </summary>
        /// <param name="product">The installed product details.</param>
        /// <param name="descriptiveName">A name to use uninstall window for this installed TEP.</param>
        /// <param name="uninstallFolder">The folder containing the installed files.</param>
        /// <param name="upgradeCode">The upgrade code used for this installation.</param>
        /// <param name="teklaVersion">The Tekla Structures version the TEP was installed into.</param>
        /// <param name="uninstallFlag">A flag to indicate if this record has been marked for uninstallation during this session.</param> 
        /// <param name="icon">The bitmap to be used when this record is displayed in the Visual Studio package uninstall window.</param> 
        /// <param name="dateTime">The date and time that this TEP has been installed.</param> 
        /// <param name="packageFilePath">The full path to the TEP package.</param> 
        public TepInstalledPackageRecord(
            TepProduct product,
            string descriptiveName,
            string uninstallFolder,
            Guid upgradeCode,
            string teklaVersion,
            bool uninstallFlag,
            BitmapImage icon,
            DateTime dateTime,
            string packageFilePath) : base(product, icon)
        {
            this.DescriptiveName = descriptiveName;
            this.UninstallFolder = uninstallFolder;
            this.UpgradeCode = upgradeCode;
            this.TeklaVersion = teklaVersion;
            this.FlaggedForUninstallation = uninstallFlag;
            this.installedDateTime = dateTime;
            this.PackageFilePath = packageFilePath;
        }

        /// <summary>
        /// Gets or sets the descriptive name of the TEP.
        /// </summary>
        public string DescriptiveName { get; set; }

        /// <summary>
        /// Gets or sets the files directory where the TEPs files were installed.
        /// </summary>
        public string UninstallFolder { get; set; }

        /// <summary>
        /// Gets or sets the upgrade code - used in sorting the data files for uninstall.
        /// </summary>
        public Guid UpgradeCode { get; set; }

        /// <summary>
        /// Gets or sets the Tekla Structures version the TEP was installed under.
        /// </summary>
        public string TeklaVersion { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to uninstall this TEP or not.
        /// </summary>
        public bool FlaggedForUninstallation { get; set; }

        /// <summary>
        /// Gets the date and time the TEP was installed.
        /// </summary>
        public string InstalledDateTimeForDisplay
        {
            get
            {
                // A zero DateTime means no install date was recorded, which shows as an empty
                // string rather than year 1.
                if (this.installedDateTime != new DateTime(0))
                {
                    // The value is turned to local time before display; a value whose kind is not
                    // set is taken as UTC here.
                    return this.installedDateTime.ToLocalTime().ToString(CultureInfo.CurrentCulture);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the date and time the TEP was installed.
        /// </summary>
        public DateTime InstalledDateTime => this.installedDateTime;

        /// <summary>
        /// Gets or sets the full path to the TEP package that was installed.
        /// </summary>
        /// <remarks>
        /// This may be an empty string (or null) with installations prior to TEP 4.0 as that was not stored in older versions.
        /// </remarks>
        public string PackageFilePath { get; set; }
    }
}
