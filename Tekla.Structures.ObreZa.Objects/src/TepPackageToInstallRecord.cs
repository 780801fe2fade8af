/*
 * Describes one extension package file waiting to be installed: the package path, the product read
 * from it, its icon and the outcome of its signature check. CreateRecordFromTepFile reads the
 * product and icon from the file, runs the signature validation, and returns null when no product
 * could be read.
 */
using System;
using System.Windows.Media.Imaging;
using Tekla.Structures.ObreZa;

namespace Tekla.Structures.ObreZa.Objects
{
	public class TepPackageToInstallRecord : TepPackageRecord
	{
        private readonly TepProduct product;
		private readonly bool isValid;
		private readonly string packageFilePath;
		
        /// <summary>
        /// The product and icon also go to the base record; ProductName and ProductVersion, used
        /// below, are inherited from there.
        /// </summary>
        public TepPackageToInstallRecord(string packagePath, TepProduct product, BitmapImage icon, TepSignatureVerificationRecord signatureVerification) : base(product, icon)
		{
			this.packageFilePath = packagePath;
			this.product = product;
			// A record counts as valid only when a product was supplied; a null product leaves
			// DescriptiveName empty.
			this.isValid = product != null;
			this.SignatureVerification = signatureVerification;
		}

		public bool IsValid
		{
			get { return this.isValid; }
		}

		public string DescriptiveName
		{
			get
			{
				if (!this.isValid)
				{
					return string.Empty;
				}

                // Gives, for example, "Beam tools 2.1" for product name "Beam tools" and version
                // 2.1; the tracker matches installed extensions by this text.
                return this.ProductName + " " + this.ProductVersion;
			}
		}

        public Guid UpgradeCode
        {
            get { return this.product.UpgradeCode; }
        }

		public string PackageFilePath
		{
			get { return this.packageFilePath; }
		}

		public TepSignatureVerificationRecord SignatureVerification { get; private set; }

        public TepProduct Product
        {
            get { return this.product; }
        }

		public static TepPackageToInstallRecord CreateRecordFromTepFile(string filePath)
		{
            Tuple<TepProduct, BitmapImage> productAndIcon = TepProduct.GetTepProductAndIconFromTepPackage(filePath);

            if (productAndIcon != null)
			{
                // SignatureVerification may be null here, because ValidateSignatures returns null
                // when the file is missing or cannot be read.
                return new TepPackageToInstallRecord(filePath, productAndIcon.Item1, productAndIcon.Item2, TepPackageSignatureHandler.ValidateSignatures(filePath));
			}

			return null;
		}
	}
}
