namespace Tekla.Structures.ObreZa.Objects
{
    using System;
    using System.Windows.Media.Imaging;

    using CommonUtilities;

    /// <summary>
    /// TepPackageRecord is a container of <see cref="TepProduct"/> attributes. 
    /// </summary>
    public class TepPackageRecord
    {
        /// <summary>
        /// Creates a new TepPackageRecord
        /// </summary>
        /// <param name="product">product</param>
        /// <param name="icon">product icon</param>
        public TepPackageRecord(TepProduct product, BitmapImage icon)
        {
            // Only the product is required; a null icon is accepted and stored as given.
            if (product == null)
            {
                throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage(
                    "TepPackageRecord", "TepPackageRecord constructor", "product", false));
            }

            // The values are copied once, so later changes to the product, such as a version
            // override, do not reach this record.
            this.ProductName = product.ProductName;
            this.ProductVersion = product.ProductVersion;
            this.Description = product.Description;
            this.Manufacturer = product.Manufacturer;
            this.Icon = icon;
            this.Type = product.Type;
        }

        /// <summary>
        /// Gets the extension name
        /// </summary>
        public string ProductName { get; private set; }

        /// <summary>
        /// Gets the extension description
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Gets the product version
        /// </summary>
        public Version ProductVersion { get; private set; }

        /// <summary>
        /// Gets the manufacturer
        /// </summary>
        public string Manufacturer { get; private set; }

        /// <summary>
        /// Gets the product icon
        /// </summary>
        public BitmapImage Icon { get; private set; }

        /// <summary>
        /// Gets the product type.
        /// </summary>
        public ProductTypeEnum Type { get; private set; }
    }
}
