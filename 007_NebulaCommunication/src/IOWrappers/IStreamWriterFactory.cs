/*
 * Creates writers for a file name; append defaults to false.
 */
namespace NebulaCommunication.IOWrappers
{
    public interface IStreamWriterFactory
    {
        IStreamWriter CreateInstance(string fileName, bool append = false);
    }
}
