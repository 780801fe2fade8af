/*
 * Represents the product record of an extension package and moves it between XML, package files
 * and uninstall-folder data. The XML path runs CreateProductFromXmlFile or
 * CreateProductFromXmlFileStream into CreateAndValidateProductFromXmlElement. That method reads
 * the Product element's attributes and its TeklaVersions child through the private Get helpers,
 * builds the object, and keeps it only if IsValidForInstalling passes. WriteXmlRecord writes the
 * same attribute and element names back. IsInstallable runs the private Validate checks, logging
 * each failure, and caches the combined result in isValidForInstalling. Products built from
 * uninstall-folder data carry only name, version and upgrade code, and the guarded getters throw
 * for them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
	/// <summary>
	/// Two kinds of instance exist: a full one from the main constructor, and a minimum-data one
	/// with HasMinimumProductData set, whose guarded properties throw InvalidOperationException.
	/// </summary>
	public class TepProduct
	{
		/// <summary>
		/// Shared by the XML reader, WriteXmlRecord and the log messages, so a record read back
		/// finds the flag under the same name it was written with.
		/// </summary>
		internal const string InitializeEnvironmentAttributeName = "InitializeEnvironment";
		/// <summary>
		/// Null means the attribute text was present but was not a boolean;
		/// ValidateInitializeEnvironment rejects that state and the public getter throws on it.
		/// </summary>
		private bool? initializeEnvironment;

		private string id;

		private string localeId;

		private string iconPath;

		private List<TeklaVersion> supportedTeklaVersions;

		private TeklaVersion maxSupportedTeklaVersion;

		private TeklaVersion minSupportedTeklaVersion;

		/// <summary>
		/// Cached result of IsInstallable, null until the first check. After that,
		/// IsValidForInstalling returns the stored value without validating again, even if settable
		/// members such as MinSupportedTeklaVersion or InitializeEnvironment change later.
		/// </summary>
		private bool? isValidForInstalling;

		/// <summary>
		/// Indexed by the integer value of ProductTypeEnum in GetProductTypeTranslationKey, so its
		/// order must follow the enum's numeric values.
		/// </summary>
		private static readonly string[] TypeTranslationKeys = new string[] { "albl_Undefined", "albl_Invalid", "albl_Extension", "albl_Environment" };

		public string Id
		{
			get
			{
				// Same guard as on LocaleId, IconPath, the three version properties and
				// InitializeEnvironment: a minimum-data product has no value here, so reading
				// throws rather than returning null.
				if (HasMinimumProductData)
				{
					throw new InvalidOperationException("Attempting to get value of Id when product was created with minimum data.");
				}
				return id;
			}
			private set
			{
				id = value;
			}
		}

		public Guid UpgradeCode { get; private set; }

		public Version ProductVersion { get; internal set; }

		public string LocaleId
		{
			get
			{
				if (HasMinimumProductData)
				{
					throw new InvalidOperationException("Attempting to get value of LocaleId when product was created with minimum data.");
				}
				return localeId;
			}
			private set
			{
				localeId = value;
			}
		}

		public string ProductName { get; private set; }

		public string Manufacturer { get; private set; }

		public string Description { get; private set; }

		public string IconPath
		{
			get
			{
				if (HasMinimumProductData)
				{
					throw new InvalidOperationException("Attempting to get value of IconPath when product was created with minimum data.");
				}
				return iconPath;
			}
			private set
			{
				iconPath = value;
			}
		}

		public IList<TeklaVersion> SupportedTeklaVersions
		{
			get
			{
				if (HasMinimumProductData)
				{
					throw new InvalidOperationException("Attempting to get value of SupportedTeklaVersions when product was created with minimum data.");
				}
				return supportedTeklaVersions;
			}
			private set
			{
				// Stores a copy, so later changes to the caller's collection do not reach this
				// product; ToList on a null value throws ArgumentNullException.
				supportedTeklaVersions = value.ToList();
			}
		}

		public TeklaVersion MaxSupportedTeklaVersion
		{
			get
			{
				if (HasMinimumProductData)
				{
					throw new InvalidOperationException("Attempting to get value of MaxSupportedTeklaVersion when product was created with minimum data.");
				}
				return maxSupportedTeklaVersion;
			}
			set
			{
				maxSupportedTeklaVersion = value;
			}
		}

		public TeklaVersion MinSupportedTeklaVersion
		{
			get
			{
				if (HasMinimumProductData)
				{
					throw new InvalidOperationException("Attempting to get value of MinSupportedTeklaVersion when product was created with minimum data.");
				}
				return minSupportedTeklaVersion;
			}
			set
			{
				minSupportedTeklaVersion = value;
			}
		}

		public ProductTypeEnum Type { get; private set; }

		public bool InitializeEnvironment
		{
			get
			{
				if (HasMinimumProductData)
				{
					throw new InvalidOperationException("Attempting to get value of InitializeEnvironment when product was created with minimum data.");
				}
				// Reached when the XML attribute could not be parsed; WriteXmlRecord reads this
				// getter, so such a product cannot be written.
				if (!initializeEnvironment.HasValue)
				{
					throw new InvalidOperationException("InitializeEnvironment should be true or false, not null");
				}
				return initializeEnvironment.Value;
			}
			set
			{
				initializeEnvironment = value;
			}
		}

		public bool HasMinimumProductData { get; private set; }

		/// <summary>
		/// The first read runs IsInstallable, which stores its result; for a minimum-data product
		/// the Id read inside ValidateId throws InvalidOperationException.
		/// </summary>
		internal bool IsValidForInstalling => isValidForInstalling ?? IsInstallable();

		/// <summary>
		/// Takes the version data as one tuple of (explicit list, minimum, maximum). The minimum
		/// and maximum may be null here and are only checked later by ValidateVersionTargets.
		/// initializeEnvironment defaults to false, while null records an unparseable flag.
		/// </summary>
		public TepProduct(string id, Guid upgradeCode, Version productVersion, string localeId, string productName, string manufacturer, string description, string iconPath, Tuple<IList<TeklaVersion>, TeklaVersion, TeklaVersion> supportedVersionsData, ProductTypeEnum productType, bool? initializeEnvironment = false)
		{
			// A null list is rejected up front because it is copied with ToList below.
			if (supportedVersionsData == null || supportedVersionsData.Item1 == null)
			{
				throw new ArgumentException(string.Format("Both {0} or {0}.Item1 must not be null.", "supportedVersionsData"));
			}
			Id = id;
			UpgradeCode = upgradeCode;
			ProductVersion = productVersion;
			LocaleId = localeId;
			ProductName = productName;
			Manufacturer = manufacturer;
			Description = description;
			IconPath = iconPath;
			SupportedTeklaVersions = supportedVersionsData.Item1.ToList();
			MinSupportedTeklaVersion = supportedVersionsData.Item2;
			MaxSupportedTeklaVersion = supportedVersionsData.Item3;
			Type = productType;
			this.initializeEnvironment = initializeEnvironment;
		}

		/// <summary>
		/// Sets only the name; HasMinimumProductData stays false and other members keep default
		/// values unless an object initializer fills them, as CreateProductFromUninstallFolderName
		/// does.
		/// </summary>
		public TepProduct(string productName)
		{
			ProductName = productName;
		}

		/// <summary>
		/// Any exception, from opening the file or from parsing in CreateProductFromXmlFileStream,
		/// is passed to Logger.Instance.WriteExceptionToLog and becomes a null result, so callers
		/// only need a null check.
		/// </summary>
		public static TepProduct CreateProductFromXmlFile(string xmlFilePath)
		{
			try
			{
				// FileShare.Read lets other readers open the file at the same time while blocking
				// writers.
				using (FileStream xmlFileStream = File.Open(xmlFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					return CreateProductFromXmlFileStream(xmlFileStream);
				}
			}
			catch (Exception e)
			{
				Logger.Instance.WriteExceptionToLog(e);
				return null;
			}
		}

		/// <summary>
		/// Unlike CreateProductFromXmlFile, this does not catch exceptions from Load, so malformed
		/// XML throws to the caller. A missing root node or a missing Product child gives null.
		/// </summary>
		public static TepProduct CreateProductFromXmlFileStream(Stream xmlFileStream)
		{
			XmlDocument xmlDoc = new XmlDocument();
			// A null resolver keeps Load from fetching external DTDs or entities that the document
			// references.
			xmlDoc.XmlResolver = null;
			xmlDoc.Load(xmlFileStream);
			XmlNode tepNode = xmlDoc.SelectSingleNode(TepObjectConstants.TepNodeLabelInXmlFile);
			if (tepNode == null)
			{
				return null;
			}
			XmlElement productXmlElement = tepNode.SelectSingleNode("Product") as XmlElement;
			if (productXmlElement != null)
			{
				return CreateAndValidateProductFromXmlElement(productXmlElement);
			}
			return null;
		}

		/// <summary>
		/// A null element throws ArgumentNullException; any other problem, including a failed
		/// validation, yields null.
		/// </summary>
		public static TepProduct CreateAndValidateProductFromXmlElement(XmlElement element)
		{
			if (element == null)
			{
				throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepProduct", "CreateAndValidateProductFromXmlElement", "element", false));
			}
			try
			{
				// GetAttribute returns an empty string for a missing attribute, so absent values
				// arrive as empty strings rather than null.
				string id = element.GetAttribute("Id");
				string upgradeCode = element.GetAttribute("UpgradeCode");
				string productVersion = element.GetAttribute("Version");
				string localeId = element.GetAttribute("Language");
				string productName = element.GetAttribute("Name");
				string manufacturer = element.GetAttribute("Manufacturer");
				string description = element.GetAttribute("Description");
				string iconPath = element.GetAttribute("IconPath");
				// A version list comes back null when a Name attribute is empty or unparseable. A
				// null list in Item1 makes the constructor throw ArgumentException, and a null
				// list inside the min/max helpers fails on Count; both end in the catch below with
				// a null product.
				Tuple<IList<TeklaVersion>, TeklaVersion, TeklaVersion> supportedVersionsData = Tuple.Create((IList<TeklaVersion>)GetSupportedTeklaVersionsFromXmlElement(element), GetMinSupportedTeklaVersion(element), GetMaxSupportedTeklaVersion(element));
				ProductTypeEnum productType = GetTypeFromXmlElement(element);
				bool? initializeEnvironment = GetInitializeEnvironmentFlagFromXmlElement(element);
				// An empty or malformed UpgradeCode or Version throws from the Guid or Version
				// constructor, and the catch turns that into null. For example, Version="abc"
				// gives null with the exception logged.
				TepProduct product = new TepProduct(id, new Guid(upgradeCode), new Version(productVersion), localeId, productName, manufacturer, description, iconPath, supportedVersionsData, productType, initializeEnvironment);
				// Runs every validation check through IsInstallable and caches the outcome on the
				// object.
				if (!product.IsValidForInstalling)
				{
					return null;
				}
				return product;
			}
			catch (Exception e)
			{
				Logger.Instance.WriteExceptionToLog(e);
				return null;
			}
		}

		/// <summary>
		/// Expects at least three items in the order name, product version, upgrade code; extra
		/// items are ignored. A null or shorter array is logged and thrown, while a blank name or
		/// text that does not parse gives null. For example, {"MyTool", "1.2", a GUID string}
		/// yields a product named MyTool with version 1.2.
		/// </summary>
		public static TepProduct CreateProductFromUninstallFolderName(string[] data)
		{
			if (data == null || data.Count() < 3)
			{
				ArgumentException e = new ArgumentException("Expected data array to have three elements.");
				Logger.Instance.WriteExceptionToLog(e);
				throw e;
			}
			if (string.IsNullOrWhiteSpace(data[0]) || !Version.TryParse(data[1], out var version) || !Guid.TryParse(data[2], out var upgradeCode))
			{
				return null;
			}
			// HasMinimumProductData is set to true so the guarded getters throw instead of
			// returning fields that were never set.
			return new TepProduct(data[0])
			{
				ProductVersion = version,
				UpgradeCode = upgradeCode,
				Manufacturer = string.Empty,
				Description = string.Empty,
				Type = ProductTypeEnum.Undefined,
				HasMinimumProductData = true
			};
		}

		/// <summary>
		/// Returns null when the path is empty or missing, when the definition built from the
		/// package manifest is null, not valid for installing or lacks a product, or when any
		/// exception is thrown, which is logged. The definition is checked against the fixed target
		/// version and data directory from TepObjectConstants.
		/// </summary>
		public static Tuple<TepProduct, BitmapImage> GetTepProductAndIconFromTepPackage(string packageFilePath)
		{
			BitmapImage iconSource = null;
			if (string.IsNullOrEmpty(packageFilePath) || !File.Exists(packageFilePath))
			{
				return null;
			}
			try
			{
				using (Package package = Package.Open(packageFilePath, FileMode.Open, FileAccess.Read))
				{
					TepInstallationDefinition definition = TepInstallationDefinition.CreateDefinitionFromPackageManifest(package, new TeklaVersion(TepObjectConstants.ValidationTargetVersion), TepObjectConstants.ValidationTargetVersionDataDir, null);
					if (definition != null && definition.IsValidForInstalling && definition.Product != null)
					{
						// IconPath only decides whether an icon is read; the part actually loaded
						// is the one named by TepObjectConstants.IconFileName. A missing part
						// leaves the icon null while the product is still returned.
						if (!string.IsNullOrEmpty(definition.Product.IconPath))
						{
							iconSource = GetIconFromPackage(package);
						}
						return new Tuple<TepProduct, BitmapImage>(definition.Product, iconSource);
					}
				}
			}
			catch (Exception e)
			{
				Logger.Instance.WriteExceptionToLog(e);
			}
			return null;
		}

		/// <summary>
		/// The tuple order here is (minimum, maximum, list), unlike the (list, minimum, maximum)
		/// tuple the constructor takes. The result is null when the package yields no product.
		/// </summary>
		public static Tuple<TeklaVersion, TeklaVersion, List<TeklaVersion>> GetValidVersionsForPackage(string tepFilePath)
		{
			Tuple<TepProduct, BitmapImage> productFromPackage = GetTepProductAndIconFromTepPackage(tepFilePath);
			if (productFromPackage == null)
			{
				return null;
			}
			TepProduct product = productFromPackage.Item1;
			return new Tuple<TeklaVersion, TeklaVersion, List<TeklaVersion>>(product.MinSupportedTeklaVersion, product.MaxSupportedTeklaVersion, product.SupportedTeklaVersions.ToList());
		}

		/// <summary>
		/// A value outside 0 to 3 indexes past the array and throws IndexOutOfRangeException.
		/// </summary>
		public static string GetProductTypeTranslationKey(ProductTypeEnum productType)
		{
			return TypeTranslationKeys[(int)productType];
		}

		/// <summary>
		/// Uses the attribute and child names that CreateAndValidateProductFromXmlElement reads, so
		/// the output can be read back. A minimum-data product throws at the first guarded getter,
		/// Id, and a null InitializeEnvironment flag also throws.
		/// </summary>
		public void WriteXmlRecord(XmlWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException(Logger.Instance.WriteNullParameterErrorMessage("TepProduct", "WriteXmlRecord", "writer", false));
			}
			writer.WriteStartElement("Product");
			writer.WriteAttributeString("Id", Id);
			writer.WriteAttributeString("UpgradeCode", UpgradeCode.ToString());
			writer.WriteAttributeString("Version", ProductVersion.ToString());
			writer.WriteAttributeString("Language", LocaleId);
			writer.WriteAttributeString("Name", ProductName);
			writer.WriteAttributeString("Manufacturer", Manufacturer);
			writer.WriteAttributeString("Description", Description);
			writer.WriteAttributeString("IconPath", IconPath);
			// bool.ToString writes True or False, which bool.TryParse accepts on reading
			// regardless of case.
			writer.WriteAttributeString(InitializeEnvironmentAttributeName, InitializeEnvironment.ToString());
			// Writes the enum member name, which GetTypeFromXmlElement parses back ignoring case.
			writer.WriteAttributeString("Type", Type.ToString());
			writer.WriteStartElement("TeklaVersions");
			foreach (TeklaVersion version in SupportedTeklaVersions)
			{
				writer.WriteStartElement("TeklaVersion");
				writer.WriteAttributeString("Name", version);
				writer.WriteEndElement();
			}
			// The minimum and maximum are written inside TeklaVersions, under the element names
			// the reader looks for there, and only when set.
			if (!(MinSupportedTeklaVersion == null))
			{
				writer.WriteStartElement(TepObjectConstants.MinVersionKey);
				writer.WriteAttributeString("Name", MinSupportedTeklaVersion);
				writer.WriteEndElement();
			}
			if (!(MaxSupportedTeklaVersion == null))
			{
				writer.WriteStartElement(TepObjectConstants.MaxVersionKey);
				writer.WriteAttributeString("Name", MaxSupportedTeklaVersion);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Example: Id MyTool with ProductVersion 1.2 gives MyTool_1.2.tsep when appending and
		/// MyTool.tsep otherwise. A product that fails validation gives an empty string.
		/// </summary>
		public string GetOutputFileName(bool appendProductVersionToName)
		{
			if (!IsValidForInstalling)
			{
				return string.Empty;
			}
			return (appendProductVersionToName ? (Id + "_" + ProductVersion) : Id) + ".tsep";
		}

		/// <summary>
		/// An exact match in SupportedTeklaVersions wins. Otherwise the target must fall between
		/// MinSupportedTeklaVersion and MaxSupportedTeklaVersion, as judged by
		/// TeklaVersion.IsWithinRange. Both properties are guarded, so a minimum-data product
		/// throws here.
		/// </summary>
		public bool CanInstallToVersion(TeklaVersion targetTeklaVersion)
		{
			if (!SupportedTeklaVersions.Any(version => version == targetTeklaVersion))
			{
				return targetTeklaVersion.IsWithinRange(MinSupportedTeklaVersion, MaxSupportedTeklaVersion);
			}
			return true;
		}

		/// <summary>
		/// Accepts only a two-part version, because Version leaves Build and Revision at -1 when
		/// the text has two parts, and that is what the negative checks test. Example: 2.1 passes,
		/// 1.0.7 fails on Build = 7, 0.0 fails the both-zero rule, and 256.0 fails the range. A
		/// null ProductVersion fails with its own message.
		/// </summary>
		public bool ValidateExtensionVersion()
		{
			Logger.Instance.WriteBlankLine();
			Logger.Instance.WriteMessageToLog("Attempting to validate the Product's Version setting.");
			if (ProductVersion == null)
			{
				Logger.Instance.WriteErrorMessageToLog("The Version value within the Product data of the TSEP definition file is missing or incorrectly defined.");
				Logger.Instance.WriteBlankLine();
				return false;
			}
			if (IsWithinRange(ProductVersion.Major, 0, 255) && IsWithinRange(ProductVersion.Minor, 0, 255) && ProductVersion.Build < 0 && ProductVersion.Revision < 0 && (ProductVersion.Major != 0 || ProductVersion.Minor != 0))
			{
				Logger.Instance.WriteMessageToLog($"Successfully validated the Product's Version setting of {ProductVersion}, it is correctly set up for building the package.");
				Logger.Instance.WriteBlankLine();
				return true;
			}
			Logger.Instance.WriteErrorMessageToLog($"Error - The Version value of {ProductVersion} within the Product data of the TSEP definition file is incorrectly defined.");
			Logger.Instance.WriteErrorMessageToLog("The Version value should be in the Major/Minor format , for example 1.0 or 2.1");
			Logger.Instance.WriteErrorMessageToLog("The Major/Minor version numbers should be in the range 0 to 255 and combine to a minimum of 0.1");
			Logger.Instance.WriteErrorMessageToLog("The use of Build and Revision values, for example 1.0.7 or 1.0.7.1 is not allowed.");
			Logger.Instance.WriteBlankLine();
			return false;
		}

		/// <summary>
		/// Invalid always fails. Undefined fails when warnOnlyOnNoType is false, and only logs a
		/// warning and passes when it is true. Any other type passes.
		/// </summary>
		public bool ValidateType(bool warnOnlyOnNoType)
		{
			Logger.Instance.WriteBlankLine();
			Logger.Instance.WriteMessageToLog("Attempting to validate the Product's Type setting.");
			if (Type == ProductTypeEnum.Invalid)
			{
				// GetValues returns members sorted by value. Removing index 1 before index 0 drops
				// the two lowest-valued members without the first removal shifting the second
				// index.
				List<ProductTypeEnum> validTypeValues = ((ProductTypeEnum[])Enum.GetValues(typeof(ProductTypeEnum))).ToList();
				validTypeValues.RemoveAt(1);
				validTypeValues.RemoveAt(0);
				Logger.Instance.WriteErrorMessageToLog("Error - The Type value is incorrectly defined within the Product data of the TSEP definition file.");
				Logger.Instance.WriteErrorMessageToLog("Valid Type values are: " + string.Join(" or ", validTypeValues));
				Logger.Instance.WriteErrorMessageToLog("Please see the updated documentation for more information.");
				Logger.Instance.WriteBlankLine();
				return false;
			}
			if (Type == ProductTypeEnum.Undefined && !warnOnlyOnNoType)
			{
				List<ProductTypeEnum> validTypeValues2 = ((ProductTypeEnum[])Enum.GetValues(typeof(ProductTypeEnum))).ToList();
				validTypeValues2.RemoveAt(1);
				validTypeValues2.RemoveAt(0);
				Logger.Instance.WriteErrorMessageToLog("Error - The Type value must now be correctly defined within the Product data of the TSEP definition file in order to create the package.");
				Logger.Instance.WriteErrorMessageToLog("Valid Type values are: " + string.Join(" or ", validTypeValues2));
				Logger.Instance.WriteErrorMessageToLog("Please see the updated documentation for more information.");
				Logger.Instance.WriteBlankLine();
				return false;
			}
			if (Type == ProductTypeEnum.Undefined && warnOnlyOnNoType)
			{
				List<ProductTypeEnum> validTypeValues3 = ((ProductTypeEnum[])Enum.GetValues(typeof(ProductTypeEnum))).ToList();
				validTypeValues3.RemoveAt(1);
				validTypeValues3.RemoveAt(0);
				Logger.Instance.WriteMessageToLog("Warning - This package does not have the Product Type value defined within the Product data of the TSEP definition file.");
				Logger.Instance.WriteMessageToLog("Valid Type values are: " + string.Join(" or ", validTypeValues3));
				Logger.Instance.WriteMessageToLog("Please see the updated documentation for more information.");
				Logger.Instance.WriteMessageToLog("This package will have an undefined type when viewed in Extension manager.");
				Logger.Instance.WriteBlankLine();
				return true;
			}
			Logger.Instance.WriteMessageToLog("Successfully validated Product's Type data, it is correctly set up for building the package.");
			return true;
		}

		/// <summary>
		/// Each check runs regardless of earlier failures, so all problems are logged in one pass.
		/// The nullable field starts from ValidateId's result, and each later failing check forces
		/// it to false.
		/// </summary>
		internal bool IsInstallable()
		{
			string validateMessage = "Checking that the Product data is correctly set up for installing package: ";
			Logger.Instance.WriteMessageToLog(validateMessage + ProductName + " Version: " + ProductVersion);
			// Called before ValidateProductCode, which asks GuidTracker whether UpgradeCode is a
			// duplicate.
			GuidTracker.ReInitialize();
			isValidForInstalling = ValidateId();
			isValidForInstalling = (ValidateProductCode() ? isValidForInstalling : false);
			isValidForInstalling = (ValidateLanguage() ? isValidForInstalling : false);
			isValidForInstalling = (ValidateName() ? isValidForInstalling : false);
			isValidForInstalling = (ValidateManufacturer() ? isValidForInstalling : false);
			isValidForInstalling = (ValidateVersionTargets() ? isValidForInstalling : false);
			isValidForInstalling = (ValidateInitializeEnvironment() ? isValidForInstalling : false);
			if (isValidForInstalling == false)
			{
				Logger.Instance.WriteErrorMessageToLog("Error - Product data is not correctly set up for installing the package.");
				return false;
			}
			return true;
		}

		private static List<TeklaVersion> GetSupportedTeklaVersionsFromXmlElement(XmlNode xmlNode)
		{
			return GetTeklaVersionsFromXmlElement(xmlNode, "TeklaVersion");
		}

		/// <summary>
		/// Falls back to TepObjectConstants.DefaultMinSupportedVersion when the XML has zero or
		/// several minimum entries; the maximum below follows the same rule.
		/// </summary>
		private static TeklaVersion GetMinSupportedTeklaVersion(XmlNode xmlNode)
		{
			return GetSupportedTeklaVersionsLimitFromXmlElement(xmlNode, TepObjectConstants.MinVersionKey, new TeklaVersion(TepObjectConstants.DefaultMinSupportedVersion));
		}

		private static TeklaVersion GetMaxSupportedTeklaVersion(XmlNode xmlNode)
		{
			return GetSupportedTeklaVersionsLimitFromXmlElement(xmlNode, TepObjectConstants.MaxVersionKey, new TeklaVersion(TepObjectConstants.DefaultMaxSupportedVersion));
		}

		/// <summary>
		/// Uses the entry only when exactly one matches; none, or more than one, gives
		/// defaultValue. A null list from a bad Name attribute throws NullReferenceException on
		/// Count, which CreateAndValidateProductFromXmlElement catches.
		/// </summary>
		private static TeklaVersion GetSupportedTeklaVersionsLimitFromXmlElement(XmlNode xmlNode, string key, TeklaVersion defaultValue)
		{
			List<TeklaVersion> tempList = GetTeklaVersionsFromXmlElement(xmlNode, key);
			if (tempList.Count != 1)
			{
				return defaultValue;
			}
			return tempList[0];
		}

		/// <summary>
		/// A missing or blank Type gives Undefined, and text matching a member name, ignoring case,
		/// gives that member. Unparseable text, or an explicit Invalid, is logged and returned as
		/// Invalid, which ValidateType later rejects.
		/// </summary>
		private static ProductTypeEnum GetTypeFromXmlElement(XmlElement element)
		{
			string typeAttr = element.GetAttribute("Type");
			ProductTypeEnum type = ProductTypeEnum.Undefined;
			if (string.IsNullOrWhiteSpace(typeAttr))
			{
				return type;
			}
			if (!Enum.TryParse<ProductTypeEnum>(typeAttr, ignoreCase: true, out type) || type == ProductTypeEnum.Invalid)
			{
				Logger.Instance.WriteErrorMessageToLog(string.Format("Unable to parse a valid Product Type from the value {0} in the TSEP definition file.", typeAttr));
				return ProductTypeEnum.Invalid;
			}
			return type;
		}

		/// <summary>
		/// Searches only the direct children of the TeklaVersions child of xmlNode for elements
		/// named key; a missing TeklaVersions gives an empty list. Elements with no attributes are
		/// skipped. An element with an empty Name, or a Name that TeklaVersion.TryParse rejects,
		/// makes the whole result null.
		/// </summary>
		private static List<TeklaVersion> GetTeklaVersionsFromXmlElement(XmlNode xmlNode, string key)
		{
			List<TeklaVersion> teklaVersions = new List<TeklaVersion>();
			XmlElement teklaVersionsXmlElement = xmlNode.SelectSingleNode("TeklaVersions") as XmlElement;
			if (teklaVersionsXmlElement == null)
			{
				return teklaVersions;
			}
			List<string> uniqueVersionStrings = new List<string>();
			XmlNodeList teklaVersionNodeList = teklaVersionsXmlElement.SelectNodes(key);
			if (teklaVersionNodeList == null)
			{
				return teklaVersions;
			}
			foreach (XmlElement teklaVersionElement in teklaVersionNodeList)
			{
				if (teklaVersionElement == null || !teklaVersionElement.HasAttributes)
				{
					continue;
				}
				string versionString = teklaVersionElement.GetAttribute("Name");
				if (string.IsNullOrEmpty(versionString))
				{
					Logger.Instance.WriteErrorMessageToLog("Error - invalid version string in xml for key = " + key);
					return null;
				}
				if (!TeklaVersion.TryParse(versionString, out var version))
				{
					return null;
				}
				// A version already present in uniqueVersionStrings is not added again, and
				// first-seen order is kept.
				if (!uniqueVersionStrings.Contains(version))
				{
					uniqueVersionStrings.Add(versionString);
					teklaVersions.Add(version);
				}
			}
			return teklaVersions;
		}

		/// <summary>
		/// Returns null when the package has no part at the fixed IconFileName URI.
		/// </summary>
		private static BitmapImage GetIconFromPackage(Package package)
		{
			BitmapImage iconSource = new BitmapImage();
			Uri packageIconUri = TepPath.CreateCompatiblePartUri(new Uri(TepObjectConstants.IconFileName, UriKind.Relative));
			if (!package.PartExists(packageIconUri))
			{
				Logger.Instance.WriteMessageToLog("Error Package icon is missing.");
				return null;
			}
			PackagePart part = package.GetPart(packageIconUri);
			using (Stream s = part.GetStream())
			{
				// Rewinds the part stream to its start before decoding.
				s.Seek(0L, SeekOrigin.Begin);
				iconSource.BeginInit();
				iconSource.StreamSource = s;
				// OnLoad makes EndInit read the whole image into memory, so the bitmap stays
				// usable after the using block disposes the stream.
				iconSource.CacheOption = BitmapCacheOption.OnLoad;
				iconSource.EndInit();
			}
			return iconSource;
		}

		/// <summary>
		/// A missing or empty attribute means false. Text that bool.TryParse accepts, such as true
		/// or FALSE, gives that value. Anything else, such as yes, is logged and returns null,
		/// which later fails ValidateInitializeEnvironment.
		/// </summary>
		private static bool? GetInitializeEnvironmentFlagFromXmlElement(XmlElement element)
		{
			string intializeEnvironmentAttr = element.GetAttribute(InitializeEnvironmentAttributeName);
			if (string.IsNullOrEmpty(intializeEnvironmentAttr))
			{
				return false;
			}
			if (bool.TryParse(intializeEnvironmentAttr, out var boolValue))
			{
				return boolValue;
			}
			Logger.Instance.WriteErrorMessageToLog(string.Format("Unable to parse the value of '{0}' from {1}, should be either true or false.", InitializeEnvironmentAttributeName, intializeEnvironmentAttr));
			return null;
		}

		/// <summary>
		/// Inclusive at both ends and independent of argument order: IsWithinRange(255, 0, 255) and
		/// IsWithinRange(5, 255, 0) are true, while IsWithinRange(-1, 0, 255) is false.
		/// </summary>
		private static bool IsWithinRange(int valueToTest, int value1, int value2)
		{
			if (valueToTest <= Math.Max(value1, value2))
			{
				return valueToTest >= Math.Min(value1, value2);
			}
			return false;
		}

		/// <summary>
		/// Runs the same checks as IsInstallable but combines them with the non-short-circuit &amp;
		/// operator, so every check still runs and logs. The result is returned without being
		/// cached.
		/// </summary>
		private bool Validate()
		{
			Logger.Instance.WriteMessageToLog("Attempting to validate Product data for: " + ProductName + " Version: " + ProductVersion);
			GuidTracker.ReInitialize();
			if (ValidateId() & ValidateProductCode() & ValidateLanguage() & ValidateName() & ValidateManufacturer() & ValidateVersionTargets() & ValidateInitializeEnvironment())
			{
				Logger.Instance.WriteMessageToLog("Successfully validated Product data.");
				return true;
			}
			Logger.Instance.WriteErrorMessageToLog("Error - Product details not valid.");
			return false;
		}

		private bool ValidateProductCode()
		{
			if (string.IsNullOrEmpty(UpgradeCode.ToString()))
			{
				Logger.Instance.WriteErrorMessageToLog("Error - Invalid Product UpgradeCode.");
				return false;
			}
			if (GuidTracker.IsDuplicatedGuid(UpgradeCode))
			{
				Logger.Instance.WriteErrorMessageToLog("Error - Product UpgradeCode is duplicated.");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Id also becomes the base of the file name built by GetOutputFileName.
		/// </summary>
		private bool ValidateId()
		{
			if (string.IsNullOrEmpty(Id))
			{
				Logger.Instance.WriteErrorMessageToLog("Error - Product Id missing.");
				return false;
			}
			if (Id.Contains(" "))
			{
				Logger.Instance.WriteErrorMessageToLog("Error - Product Id should not contain spaces.");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Only the exact string 1033 is accepted; any other value fails.
		/// </summary>
		private bool ValidateLanguage()
		{
			if (string.IsNullOrEmpty(LocaleId))
			{
				Logger.Instance.WriteErrorMessageToLog("Error - Product Language is missing.");
				return false;
			}
			if (LocaleId != "1033")
			{
				Logger.Instance.WriteErrorMessageToLog("Error - Product Language not supported.");
				return false;
			}
			return true;
		}

		private bool ValidateName()
		{
			if (string.IsNullOrEmpty(ProductName))
			{
				Logger.Instance.WriteErrorMessageToLog("Error - Product Name is missing.");
				return false;
			}
			return true;
		}

		private bool ValidateManufacturer()
		{
			if (string.IsNullOrEmpty(Manufacturer))
			{
				Logger.Instance.WriteErrorMessageToLog("Error - Product Manufacturer is missing.");
				return false;
			}
			return true;
		}

		/// <summary>
		/// The || operator short-circuits, so when any version value is null the later checks,
		/// which dereference those values, are skipped.
		/// </summary>
		private bool ValidateVersionTargets()
		{
			if (AnyNullVersionData() || AnyNonTepVersionsDefined() || MinVersionGreaterThanMax())
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Only null fails; both false and true are valid.
		/// </summary>
		private bool ValidateInitializeEnvironment()
		{
			if (!initializeEnvironment.HasValue)
			{
				Logger.Instance.WriteErrorMessageToLog(string.Format("Error - {0} setting is invalid.", InitializeEnvironmentAttributeName));
				return false;
			}
			return true;
		}

		/// <summary>
		/// Checks all three values and logs each null before returning, rather than stopping at the
		/// first one.
		/// </summary>
		private bool AnyNullVersionData()
		{
			bool anyNullData = false;
			if (SupportedTeklaVersions == null)
			{
				Logger.Instance.WriteErrorMessageToLog("Error - the list of supported Tekla Structures versions is null.");
				anyNullData = true;
			}
			if (MinSupportedTeklaVersion == null)
			{
				Logger.Instance.WriteErrorMessageToLog("Error - the minimum supported Tekla Structures version value is null.");
				anyNullData = true;
			}
			if (MaxSupportedTeklaVersion == null)
			{
				Logger.Instance.WriteErrorMessageToLog("Error - the maximum supported Tekla Structures version value is null.");
				anyNullData = true;
			}
			return anyNullData;
		}

		/// <summary>
		/// Assumes non-null values, which holds because AnyNullVersionData runs first in
		/// ValidateVersionTargets. Every incompatible value is logged, not just the first.
		/// </summary>
		private bool AnyNonTepVersionsDefined()
		{
			bool anyInvalid = false;
			if (!MinSupportedTeklaVersion.IsTepCompatibleVersion())
			{
				Logger.Instance.WriteErrorMessageToLog($"Error - the minimum supported Tekla Structures version value: {MinSupportedTeklaVersion} is not TEP compatible.");
				anyInvalid = true;
			}
			if (!MaxSupportedTeklaVersion.IsTepCompatibleVersion())
			{
				Logger.Instance.WriteErrorMessageToLog($"Error - the maximum supported Tekla Structures version value: {MaxSupportedTeklaVersion} is not TEP compatible.");
				anyInvalid = true;
			}
			foreach (TeklaVersion version in SupportedTeklaVersions)
			{
				if (!version.IsTepCompatibleVersion())
				{
					Logger.Instance.WriteErrorMessageToLog($"Error - the specified Tekla Structures version value: {version} is not TEP compatible.");
					anyInvalid = true;
				}
			}
			return anyInvalid;
		}

		/// <summary>
		/// Equal minimum and maximum pass; only a minimum strictly greater by TeklaVersion's &gt;
		/// operator fails.
		/// </summary>
		private bool MinVersionGreaterThanMax()
		{
			if (MinSupportedTeklaVersion > MaxSupportedTeklaVersion)
			{
				Logger.Instance.WriteErrorMessageToLog($"Error - the minimum supported Tekla Structures version value: {MinSupportedTeklaVersion} must be less or equal to the maximum: {MaxSupportedTeklaVersion}.");
				return true;
			}
			return false;
		}
	}
}
