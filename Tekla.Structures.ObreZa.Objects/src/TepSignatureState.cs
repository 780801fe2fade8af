namespace Tekla.Structures.ObreZa.Objects
{
	/// <summary>
	/// Indicates the result of a TEP manifest signature verification.
	/// </summary>
	public enum TepSignatureState
	{
		/// <summary>
		/// NotSigned is the default value, so an unset state reads as unsigned.
		/// </summary>
		NotSigned,
		SignedOk,
		SignedInvalid,
		SelfSigned
	}
}
