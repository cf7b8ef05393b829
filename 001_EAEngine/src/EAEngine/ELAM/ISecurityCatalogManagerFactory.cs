/*
 * Builds a catalog manager over a given kernel32 wrapper.
 */
using EAEngine.Native.WindowsKernel;

namespace EAEngine.ELAM
{
    interface ISecurityCatalogManagerFactory
    {
        ISecurityCatalogManager Create(IWinKernel32 winKernel32);
    }
}
