/*
 * Declares the install step each package element implements, returning success.
 */
namespace Tekla.Structures.ObreZa.Objects
{
	public interface IComponentElement
	{
		bool Install(TepInstaller unpacker);
	}
}
