/*
 * Forwards file deletion, existence checks and moves unchanged to System.IO.File behind the IFile
 * interface, so code written against IFile never calls File directly.
 */
using System.IO;

namespace NebulaCommunication.IOWrappers
{
    public class FileWrapper : IFile
    {
        public void Delete(string fileName) => File.Delete(fileName);

        public bool Exists(string fileName) => File.Exists(fileName);

        public void Move(string sourceFileName, string destinationFileName) => File.Move(sourceFileName, destinationFileName);
    }
}
