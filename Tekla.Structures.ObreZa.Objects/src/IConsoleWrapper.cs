/*
 * Abstracts console-style output to a single line-writing call.
 */
namespace Tekla.Structures.ObreZa.Objects
{
	public interface IConsoleWrapper
	{
		void WriteLine(string s);
	}
}
