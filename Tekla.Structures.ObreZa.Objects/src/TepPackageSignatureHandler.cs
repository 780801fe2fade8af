/*
 * Signs an Open Packaging Conventions package in place and checks the signature of a package file,
 * turning the result into a TepSignatureVerificationRecord. SignPackage opens the file for writing
 * and hands the package to SignAllParts, which signs every part it finds plus the signature-origin
 * relationships part. ValidateSignatures(string) opens the file read-only and delegates to the
 * Package overload. That overload runs the checks in order (signed, one signature, certificate
 * chain, signature integrity, named issuer and signer, self-signed, validity dates) and stops at
 * the first one that fails. The issuer and signer names are read from the certificate's
 * distinguished names by splitting them on commas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Tekla.Structures.ObreZa;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
	public static class TepPackageSignatureHandler
	{        
		/// <summary>
		/// Maps each failed VerifyResult to a translated text for the log; the texts are translated
		/// once, when the class is first used, not on each verification.
		/// </summary>
		private static readonly Dictionary<VerifyResult, string> VerifyMessageDictionary = new Dictionary<VerifyResult, string>
	            {
	                {
	                    VerifyResult.CertificateRequired,
	                    StandaloneTranslator.Translate("ObreZa.SignatureCertificateRequired")
	                },
	                {
	                    VerifyResult.InvalidCertificate,
	                    StandaloneTranslator.Translate("ObreZa.SignatureInvalidCertificate")
	                },
	                {
	                    VerifyResult.InvalidSignature,
	                    StandaloneTranslator.Translate("ObreZa.SignatureInvalidSignature")
	                },
	                {
	                    VerifyResult.NotSigned,
	                    StandaloneTranslator.Translate("ObreZa.SignatureNotSigned")
	                },
	                {
	                    VerifyResult.ReferenceNotFound,
	                    StandaloneTranslator.Translate("ObreZa.SignatureReferenceNotFound")
	                },
	                {
	                    VerifyResult.Success,
	                    StandaloneTranslator.Translate("ObreZa.SignatureSuccess")
	                }
	            };

		/// <summary>
		/// Returns true only when the package was opened and SignAllParts reported success; every
		/// failure is logged and returned as false rather than thrown.
		/// </summary>
		public static bool SignPackage(string packagePath, string signatureFilePath = null,
			string signaturePassword = null)
		{
			Logger.Instance.WriteMessageToLog("Attempting to apply digital signature to package:", packagePath);
			var fileStatusWrapper = new FileStatusWrapper();
			FileStatus pathStatus = fileStatusWrapper.GetFileStatus(packagePath);
			// Any status other than ExistsWriteable stops here, including a file that exists but
			// is read-only, even though the log only mentions a missing file.
			if (pathStatus != FileStatus.ExistsWriteable)
			{
				Logger.Instance.WriteErrorMessageToLog("Error - package file does not exist.");
				return false;
			}

			try
			{
				// ReadWrite access is needed because the signature and its certificate are written
				// as new parts into this same file.
				using (Package package = Package.Open(packagePath, FileMode.Open, FileAccess.ReadWrite))
				{
					if (SignAllParts(package, signatureFilePath, signaturePassword))
					{
						Logger.Instance.WriteMessageToLog("Successfully signed the package.");
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.WriteExceptionToLog(ex);
			}

			return false;
		}

		/// <summary>
		/// Returns null when the file is missing or opening or reading the package throws;
		/// otherwise it returns the record built by the Package overload, whose state may still be
		/// NotSigned or SignedInvalid.
		/// </summary>
		public static TepSignatureVerificationRecord ValidateSignatures(string packagePath)
		{
			TepSignatureVerificationRecord verifyResultsObject;

			try
			{
				if (File.Exists(packagePath) == false)
				{
                    Logger.Instance.WriteErrorMessageToLog("Error - trying to get package signature, file: " + packagePath +
                                                           " has been moved or deleted.");
					return null;
				}

				// The package is opened read-only and disposed before the record is returned, so
				// the file is not held open afterwards.
				using (Package package = Package.Open(packagePath, FileMode.Open, FileAccess.Read))
				{
					verifyResultsObject = ValidateSignatures(package);
				}
			}
			catch (Exception ex)
			{
                Logger.Instance.WriteErrorMessageToLog("Error - exception thrown when trying to get signature information from package: " + packagePath);
                Logger.Instance.WriteExceptionToLog(ex);
				return null;
			}

			return verifyResultsObject;
		}

		/// <summary>
		/// Returns true once Sign completes; returns false if no certificate could be used or
		/// anything throws, and logs the exception in both cases.
		/// </summary>
		private static bool SignAllParts(Package package, string signaturePath = null, string password = null)
		{
			try
			{
				// InSignaturePart stores the signer certificate inside the signature part, so
				// ValidateSignatures can later read it back from Signer.
				var digitalSignatureManager = new PackageDigitalSignatureManager(package)
				{
					CertificateOption = CertificateEmbeddingOption.InSignaturePart
				};
                // The list is built before signing, so it names only the parts already in the
                // package; the origin relationships part is then added by hand so that it is
                // covered by the same signature.
                var urisOfPartsToSign = package.GetParts().Select(packagePart => packagePart.Uri).ToList();
				var urlOfRelationshipParts = TepPath.CreateCompatiblePartUri(new Uri("/package/services/digital-signature/_rels/origin.psdsor.rels", UriKind.Relative));
				urisOfPartsToSign.Add(urlOfRelationshipParts);

				if (string.IsNullOrEmpty(signaturePath) == false)
				{
					// Without a password the file is loaded as a plain X509Certificate; with one
					// it is loaded as an X509Certificate2 using that password.
					X509Certificate signer = string.IsNullOrEmpty(password) ? new X509Certificate(signaturePath) : new X509Certificate2(signaturePath, password);
					digitalSignatureManager.Sign(urisOfPartsToSign, signer);
					return true;
				}

				try
				{
					// With no certificate file given, Sign is called without a certificate and the
					// manager asks the user to choose one; a CryptographicException from that path
					// is logged as no certificate being available.
					digitalSignatureManager.Sign(urisOfPartsToSign);
					return true;
				}
				catch (System.Security.Cryptography.CryptographicException ce)
				{
					Logger.Instance.WriteErrorMessageToLog("Error signing the package -s no digital certificates available.");
					Logger.Instance.WriteExceptionToLog(ce);
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.WriteErrorMessageToLog("Cannot Sign package - exception thrown");
				Logger.Instance.WriteExceptionToLog(ex);
			}            

			return false;
		}

        /// <summary>
        /// Each rejection below returns SignedInvalid with no names; only the SelfSigned and
        /// SignedOk results carry signer and issuer names and dates.
        /// </summary>
        private static TepSignatureVerificationRecord ValidateSignatures(Package package)
		{
            // DateTime(0) is zero ticks, the earliest DateTime; the self-signed result returns
            // before these are set from the certificate, so it always carries these zero dates.
            DateTime notValidBeforeDate = new DateTime(0);
            DateTime notValidAfterDate = new DateTime(0);

			if (package == null)
			{
				return null;
			}

			Logger.Instance.WriteMessageToLog("Verifying the package digital signature if it exists.");
			var digitalSignatureManager = new PackageDigitalSignatureManager(package);
			if (digitalSignatureManager.IsSigned == false)
			{
				Logger.Instance.WriteMessageToLog("Package is not signed.");
                return new TepSignatureVerificationRecord(TepSignatureState.NotSigned, null);
			}

			// A package with several signatures is rejected outright, which lets the code below
			// read only Signatures[0].
			if (digitalSignatureManager.Signatures.Count > 1)
			{
				Logger.Instance.WriteErrorMessageToLog("Error - selected package has more then one digital signature.");
                return new TepSignatureVerificationRecord(TepSignatureState.SignedInvalid, null);
			}

			PackageDigitalSignature packageDigitalSignature = digitalSignatureManager.Signatures[0];
			X509ChainStatusFlags verifyCertificateResult =
				PackageDigitalSignatureManager.VerifyCertificate(packageDigitalSignature.Signer);
			// NotTimeValid on its own is tolerated because expiry is judged later against the
			// signing time; a combined value such as NotTimeValid together with UntrustedRoot
			// equals neither flag and is rejected.
			if ((verifyCertificateResult != X509ChainStatusFlags.NoError) &&
				(verifyCertificateResult != X509ChainStatusFlags.NotTimeValid))
			{
				Logger.Instance.WriteErrorMessageToLog(
					"Error - selected package digital signature certificate cannot be verified.");
                return new TepSignatureVerificationRecord(TepSignatureState.SignedInvalid, null);
			}

			// Passing false verifies every signature instead of stopping at the first failure;
			// with only one signature allowed, the outcome is the same.
			VerifyResult verified = digitalSignatureManager.VerifySignatures(false);
			if (verified != VerifyResult.Success)
			{
				string readableVerifyResult;
				// TryGetValue writes into the same variable it is assigned to, so a result missing
				// from the dictionary falls back to "Unknown error".
				readableVerifyResult = VerifyMessageDictionary.TryGetValue(verified, out readableVerifyResult) ? readableVerifyResult : "Unknown error";
				Logger.Instance.WriteErrorMessageToLog(string.Format(
					"Error - selected package digital signature cannot be verified, reason: " +
					readableVerifyResult));
                return new TepSignatureVerificationRecord(TepSignatureState.SignedInvalid, null);
			}

			// The signer is wrapped in an X509Certificate2 to get access to IssuerName,
			// SubjectName, NotBefore and NotAfter.
			var signer = new X509Certificate2(packageDigitalSignature.Signer);

			string signingCertificateAuthority =
				GetDistinguishedNameCommonNameProperty(signer.IssuerName);
			string signingCertificateAuthorityCompanyName =
				GetDistinguishedNameOrganizationNameProperty(signer.IssuerName);
			// A certificate is accepted only if both issuer and subject have a CN; the
			// organisation (O) is optional.
			if (string.IsNullOrEmpty(signingCertificateAuthority))
			{
				Logger.Instance.WriteErrorMessageToLog(
					"Error - selected package digital signature certificate issuer cannot be identified.");
                return new TepSignatureVerificationRecord(TepSignatureState.SignedInvalid, null);
			}

			string signerDistinguishedName =
				GetDistinguishedNameCommonNameProperty(signer.SubjectName);
			string signerDistinguishedCompanyName =
				GetDistinguishedNameOrganizationNameProperty(signer.SubjectName);
			if (string.IsNullOrEmpty(signerDistinguishedName))
			{
				Logger.Instance.WriteErrorMessageToLog(
					"Error - selected package digital signature signer cannot be identified.");
                return new TepSignatureVerificationRecord(TepSignatureState.SignedInvalid, null);
			}

			// When O is missing the CN stands in for the company name; for example, subject
			// "CN=Jo" gives "Jo" as the signer company.
			string signerCompanyName = string.IsNullOrEmpty(signerDistinguishedCompanyName) ? signerDistinguishedName : signerDistinguishedCompanyName;
			string certificateAuthorityCompanyName = string.IsNullOrEmpty(signingCertificateAuthorityCompanyName) ? signingCertificateAuthority : signingCertificateAuthorityCompanyName;
           
			// The certificate counts as self-signed when the issuer CN equals the subject CN
			// (ordinal comparison); this returns before any date check.
			if (signingCertificateAuthority == signerDistinguishedName)
			{
				Logger.Instance.WriteMessageToLog("Warning - selected package is signed with a self-signed digital signature.");
				return new TepSignatureVerificationRecord(TepSignatureState.SelfSigned, signerCompanyName, certificateAuthorityCompanyName, notValidBeforeDate, notValidAfterDate);
			}

			notValidBeforeDate = signer.NotBefore;
			// A certificate whose NotBefore lies in the future is rejected even though the chain
			// check above tolerated NotTimeValid.
			if (DateTime.Now < notValidBeforeDate)
			{
				Logger.Instance.WriteErrorMessageToLog(
					"Error - selected package was signed with a digital signature that has a not before date of: " +
					notValidBeforeDate);
                return new TepSignatureVerificationRecord(TepSignatureState.SignedInvalid, null);
			}

			notValidAfterDate = signer.NotAfter;            
			var signedOnDate = packageDigitalSignature.SigningTime;
			// The signing time must fall inside the certificate's validity; for a certificate
			// valid from year 1 to year 3, a package signed in year 4 is rejected here.
			if ((signedOnDate < notValidBeforeDate) || (signedOnDate > notValidAfterDate))
			{
				Logger.Instance.WriteErrorMessageToLog(
					"Error - selected package was signed on a date outside the validity date range of the digital signature.");
				Logger.Instance.WriteErrorMessageToLog(
					string.Format("Signed on: {0}. Signature valid from: {1} to {2}.", signedOnDate, notValidBeforeDate,
						notValidAfterDate));
                return new TepSignatureVerificationRecord(TepSignatureState.SignedInvalid, null);
			}

			// An expired certificate is still accepted: valid from year 1 to year 3, signed in
			// year 2 and checked in year 4 gives SignedOk, with the expiry date in the log.
			Logger.Instance.WriteMessageToLog(DateTime.Now <= notValidAfterDate
                ? "The selected package is signed with a verified and accepted digital signature."
				: string.Format("The selected package was signed with a digital signature that expired on {0}, but is accepted as verified",
					notValidAfterDate.ToShortDateString()));
                        
            return new TepSignatureVerificationRecord(TepSignatureState.SignedOk, signerCompanyName, certificateAuthorityCompanyName, notValidBeforeDate, notValidAfterDate);
		}

		private static string GetDistinguishedNameCommonNameProperty(X500DistinguishedName distinguishedName)
		{
			return GetDistinguishedNameProperty(distinguishedName, "CN=");
		}


		private static string GetDistinguishedNameOrganizationNameProperty(X500DistinguishedName distinguishedName)
		{
			return GetDistinguishedNameProperty(distinguishedName, "O=");
		}


		/// <summary>
		/// Returns the value of the first component that starts with the key and has text after it;
		/// for example, "CN=Signer, O=Org, C=FI" with "O=" returns "Org".
		/// </summary>
		private static string GetDistinguishedNameProperty(X500DistinguishedName distinguishedName, string propertyKey)
		{
			string distinguishedNameString = distinguishedName.Name;
			if (string.IsNullOrEmpty(distinguishedNameString))
			{
				return null;
			}

			// Each comma-separated component is trimmed before matching, so the spaces after
			// commas in Name do not block the prefix test.
			string[] splitDistinguishedNameProperties = distinguishedNameString.Split(',');
			foreach (string distinguishedNameProperty in splitDistinguishedNameProperties)
			{
				string trimmedDistinguishedNameProperty = distinguishedNameProperty.Trim();
				// The prefix test is case-sensitive; "OU=Unit" does not match "O=" because the
				// second character differs, and a bare "CN=" is skipped because of the length
				// check.
				if (trimmedDistinguishedNameProperty.StartsWith(propertyKey) &&
					trimmedDistinguishedNameProperty.Length > propertyKey.Length)
				{
					return trimmedDistinguishedNameProperty.Substring(propertyKey.Length);
				}
			}

			return null;
		}
	}
}
