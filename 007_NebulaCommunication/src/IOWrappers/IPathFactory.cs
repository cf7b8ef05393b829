/*
 * Factory returning the concrete PathWrapper type, not the IPath interface.
 */
namespace NebulaCommunication.IOWrappers
{
    public interface IPathFactory
    {
        PathWrapper CreateInstance();
    }
}
