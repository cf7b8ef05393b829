/*
 * Reads, sets and removes the Winsock LSP category of an application path; a read returns a
 * nullable category.
 */
namespace EAEngine.Native.Ws2_32
{
    internal interface IWs2_32
    {
        LspCategory? GetApplicationCategory(string path);
        void SetApplicationCategory(string path, LspCategory category);
        void RemoveApplicationCategory(string path);
    }
}
