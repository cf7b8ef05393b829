/*
 * Hands out authenticated or unauthenticated clients and holds the machine identifiers and
 * registration status. It also supplies the base HTTP handler, optionally with compression
 * disabled.
 */
using EAEngine.DataContract;
using System.Net.Http;

namespace EAEngine.Http
{
    interface IEAWebClientFactory
    {
      
        IEAWebClient GetAuthenticatedClient();
        IEAWebClient GetUnauthenticatedClient();
        string MachineId { get; set; }
        string NebMachineId { get; set; }
        void Cleanup();
        HttpMessageHandler GetBaseHandler();
        HttpMessageHandler GetBaseHandler(bool disableCompression);
        RegistrationStatus RegistrationStatus { get; set; }

        /// <summary>
        /// IsTestHarness is read-only, so callers cannot switch it.
        /// </summary>
        bool IsTestHarness { get; }
    }
}
