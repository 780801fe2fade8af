/*
 * Declares a query classifying a file path by existence and writability into four states.
 */
namespace Tekla.Structures.ObreZa.CommonUtilities
{
    public enum FileStatus
    {
        MissingWriteable,
        MissingNotWritable,
        ExistsWriteable,
        ExistsNotWritable,
    }

    public interface IFileStatusWrapper
    {
        FileStatus GetFileStatus(string filePath);
    }
}
