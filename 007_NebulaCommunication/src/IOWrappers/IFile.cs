/*
 * Interface over file delete, existence check and move operations.
 */
namespace NebulaCommunication.IOWrappers
{
    public interface IFile
    {
        void Delete(string fileName);

        bool Exists(string fileName);

        void Move(string sourceFileName, string destinationFileName);
    }
}
