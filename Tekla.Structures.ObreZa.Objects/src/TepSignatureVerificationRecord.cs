using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Tekla.Structures.ObreZa.CommonUtilities;

namespace Tekla.Structures.ObreZa.Objects
{
	/// <summary>
	/// Responsible for gathering the result of a signature verification for a TEP package.
	/// </summary>
	public class TepSignatureVerificationRecord
	{
		/// <summary>
		/// Texts are translated once when the type is first used, so a later language change does
		/// not alter them.
		/// </summary>
		private static readonly Dictionary<TepSignatureState, string> SignatureStateMessageDictionary =
			new Dictionary<TepSignatureState, string>
			{
				{ TepSignatureState.SignedOk, StandaloneTranslator.Translate("ObreZa.SignatureSuccess") },
				{ TepSignatureState.NotSigned, StandaloneTranslator.Translate("ObreZa.SignatureNotSigned") },
				{ TepSignatureState.SignedInvalid, StandaloneTranslator.Translate("ObreZa.SignatureInvalidSignature") },
				{ TepSignatureState.SelfSigned, StandaloneTranslator.Translate("ObreZa.SignatureSelfSigned") },
			};

		/// <summary>
		/// Both maps must cover the same states; a state missing here falls back to a warning icon,
		/// and one missing from the message map gives an empty message.
		/// </summary>
		private static readonly Dictionary<TepSignatureState, MessageBoxIcon> SignatureStateIconDictionary =
			new Dictionary<TepSignatureState, MessageBoxIcon>
			{
				{ TepSignatureState.SignedOk, MessageBoxIcon.Asterisk },
				{ TepSignatureState.NotSigned, MessageBoxIcon.Exclamation },
				{ TepSignatureState.SignedInvalid, MessageBoxIcon.Hand },
				{ TepSignatureState.SelfSigned, MessageBoxIcon.Exclamation },
			};

		/// <summary>
		/// Constructor for the TepSignatureVerificationRecord class.
		/// </summary>
		/// <param name="tepSignatureState">The verification result for the signature.</param>
		/// <param name="signatureSubject">The name of the signer.</param>
		/// <param name="certificateIssuer">The issuer of the certificate.</param>
		/// <param name="notBefore">Beginning of the certificate validation period.</param>
		/// <param name="notAfter">End of the certificate validation period.</param>
		public TepSignatureVerificationRecord(
			TepSignatureState tepSignatureState,
			string signatureSubject,
			string certificateIssuer,
			DateTime notBefore,
			DateTime notAfter)
		{
			this.State = tepSignatureState;
			this.SignatureSubject = signatureSubject;
			this.CertificateIssuer = certificateIssuer;
			this.NotBefore = notBefore;
			this.NotAfter = notAfter;
		}

		/// <summary>
		/// Constructor for the TepSignatureVerificationRecord class.
		/// </summary>
		/// <param name="tepSignatureState">The verification result for the signature.</param>
		/// <param name="issuer">The issuer for the certificate to be where the signature came from..</param>
		public TepSignatureVerificationRecord(TepSignatureState tepSignatureState, string issuer = null)
		{
			this.State = tepSignatureState;
			this.SignatureSubject = null;
			this.CertificateIssuer = issuer;
			this.NotBefore = new DateTime();
			this.NotAfter = new DateTime();
		}

		/// <summary>
		/// Returns the TepSignatureState of this record.
		/// </summary>
		public TepSignatureState State { get; private set; }

		/// <summary>
		/// Returns the name of the signer of the signature.
		/// </summary>
		public string SignatureSubject { get; private set; }

		/// <summary>
		/// Returns the name of the certificate's issuer.
		/// </summary>
		public string CertificateIssuer { get; private set; }

		/// <summary>
		/// Returns the beginning of the certificate validation period.
		/// </summary>
		public DateTime NotBefore { get; private set; }

		/// <summary>
		/// Returns the end of the certificate validation period.
		/// </summary>
		public DateTime NotAfter { get; private set; }

		/// <summary>
		/// Indicates if the package was signed and verified.
		/// </summary>
		public bool PackageIsSignedAndVerified => State == TepSignatureState.SignedOk;

		/// <summary>
		/// Indicates if the package was signed, but had a bad signature.
		/// </summary>
		public bool PackageIsSignedWithInvalidSignature => State == TepSignatureState.SignedInvalid;

		/// <summary>
		/// Returns a user-readable message associated with the verification result.
		/// </summary>
		public string Message => SignatureStateMessageDictionary.TryGetValue(this.State, out var msg) ? msg : string.Empty;

		/// <summary>
		/// Returns a suggested system icon given the signature result.
		/// </summary>
		public MessageBoxIcon Icon => SignatureStateIconDictionary.TryGetValue(this.State, out var icon) ? icon : MessageBoxIcon.Warning;

		/// <summary>
		/// Returns if the signature is signed by Brimeto Solutions.
		/// </summary>
		public bool SignedByBrimeto => !string.IsNullOrEmpty(SignatureSubject) &&
			(SignatureSubject.ToLower().Contains("brimeto solutions") || SignatureSubject.ToLower().Contains("tekla corporation"));
	}
}
