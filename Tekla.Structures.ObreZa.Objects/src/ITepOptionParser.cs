/*
 * Parses an argument array, reporting success, and exposes the resulting build options.
 */
namespace Tekla.Structures.ObreZa.Objects
{
	public interface ITepOptionParser
	{
		TepBuildOptions BuildOptions { get; }

		bool Parse(string[] arguments);
	}
}
