namespace Tekla.Structures.ObreZa.Objects
{
	public enum ProductTypeEnum
	{
		/// <summary>
		/// Undefined is the default value, so an unset field reads as Undefined.
		/// </summary>
		Undefined,          // Not set
		Invalid,            // Invalid type set
		Extension,         // Basic extension type
		Environment
	}
}
