/*
 * Declares checks of target folders against environments, path registration and refresh.
 */
namespace Tekla.Structures.ObreZa.Objects
{
	public interface IEnvironmentsTracker
	{
		bool TargetFolderIsInMissingEnvironment(string folderPath);

		bool RegisterAllowedPath(string path);

		void Refresh();
	}
}
