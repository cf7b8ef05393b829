/*
 * Supplies the web client store and cleans it up.
 */
using EAEngine.Configuration;

namespace EAEngine.Http
{
    internal interface IWebClientStoreFactory
    {
        IWebClientStore GetWebClientStore();
        void Cleanup();
    }
}
