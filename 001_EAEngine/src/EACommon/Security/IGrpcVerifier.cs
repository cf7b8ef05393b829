/*
 * Declares one operation that checks a named pipe and returns no value.
 */
namespace EACommon.Security
{
    public interface IGrpcVerifier
    {
        void Verify(string pipeName);
    }
}
