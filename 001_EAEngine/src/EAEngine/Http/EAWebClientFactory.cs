/*
 * Hands out the EAWebClient instances the engine uses to talk to the server: one authenticated and
 * one unauthenticated client. Each is built lazily on first request under its own lock and then
 * reused. Before a build, the base URI is read from the NebulaUri app setting, with a built-in
 * fallback, and pushed into the IClientFactory. While RegistrationStatus is Failed, every request
 * gets the shared EANullWebClient instead.
 */
using EACommon.Utils;
using EAEngine.DataContract;
using log4net;
using NebulaCommunication;
using System;
using System.Net.Http;

namespace EAEngine.Http
{
    class EAWebClientFactory : IEAWebClientFactory
    {
        static readonly ILog log = LogManager.GetLogger(nameof(EAWebClientFactory));
        EAWebClient unauthenticated;
        EAWebClient authenticated;
        IEAWebClient nullClient;
        readonly IClientFactory clientFactory;
        readonly IWebClientStoreFactory webClientStoreFactory;
        readonly global::EAEngine.Configuration.IEASafeSettings _safeSettings;

        /// <summary>
        /// A client reads this only when it is first built; changing it later does not reach
        /// clients that already exist.
        /// </summary>
        public string MachineId { get; set; }
        /// <summary>
        /// Unlike MachineId, this is copied onto the returned client on every Get*Client call.
        /// </summary>
        public string NebMachineId { get; set; }
        public RegistrationStatus RegistrationStatus { get; set; }
        /// <summary>
        /// Set by GetBaseUri: true when the base URI uses plain http.
        /// </summary>
        public bool IsTestHarness { get; private set; }

        readonly object _buildAuthenticatedClientLock = new object();
        readonly object _buildUnauthenticatedClientLock = new object();

        public EAWebClientFactory(IClientFactory clientFactory,
                                  IWebClientStoreFactory webClientStoreFactory,
                                  global::EAEngine.Configuration.IEASafeSettings safeSettings,
                                  RegistrationStatus regStatus = RegistrationStatus.Unknown)
        {
            this.clientFactory = clientFactory;
            this.webClientStoreFactory = webClientStoreFactory;
            _safeSettings = safeSettings;
            this.RegistrationStatus = regStatus;
        }

        public IEAWebClient GetAuthenticatedClient()
        {
            lock (_buildAuthenticatedClientLock)
            {
                if (RegistrationStatus == RegistrationStatus.Failed)
                    return NullClient;

                if (null == authenticated)
                {
                    // BaseUri is set on the shared factory right before the build, so each client
                    // is built against the setting's current value.
                    clientFactory.BaseUri = GetBaseUri();
                    authenticated = new EAWebClient(clientFactory.BuildAuthenticatedClient(), this.MachineId, webClientStoreFactory.GetWebClientStore(), _safeSettings);
                }
                // Logs only when the value changes, then copies it, so a NebMachineId learned
                // after the build is sent on the client's next requests.
                if (authenticated.NebMachineId != this.NebMachineId) { log.Info("Authenticated Client set with NebMachineId: " + this.NebMachineId); }
                authenticated.NebMachineId = this.NebMachineId;
                return authenticated;
            }
        }

        public IEAWebClient GetUnauthenticatedClient()
        {
            lock (_buildUnauthenticatedClientLock)
            {
                if (RegistrationStatus == RegistrationStatus.Failed)
                    return NullClient;

                if (null == unauthenticated)
                {
                    clientFactory.BaseUri = GetBaseUri();
                    unauthenticated =
                        new EAWebClient(clientFactory.BuildUnAuthenticatedClient(), this.MachineId, webClientStoreFactory.GetWebClientStore(), _safeSettings);
                }
                if (unauthenticated.NebMachineId != this.NebMachineId) { log.Info("Unauthenticated Client set with NebMachineId: " + this.NebMachineId); }
                unauthenticated.NebMachineId = this.NebMachineId;
                return unauthenticated;
            }
        }

        private Uri GetBaseUri()
        {
            var baseUriString = AppSettingsConfiguration.Instance.Get("NebulaUri");
            if (string.IsNullOrWhiteSpace(baseUriString))
            {
                // Used when the setting is missing, empty or whitespace.
                baseUriString = "https://machines.platform.example"; //Default URL
            }
            // A malformed setting makes new Uri throw UriFormatException, so no client is built.
            var baseUri = new Uri(baseUriString);
            IsTestHarness = Uri.UriSchemeHttp.Equals(baseUri.Scheme);
            return baseUri;
        }

        /// <summary>
        /// Built on first use and shared by both Get*Client methods.
        /// </summary>
        IEAWebClient NullClient
        {
            get
            {
                if (null == nullClient)
                {
                    nullClient = new EANullWebClient(webClientStoreFactory.GetWebClientStore());
                }
                return nullClient;
            }
        }

        public void Cleanup()
        {
        }

        public HttpMessageHandler GetBaseHandler()
        {
            return clientFactory.GetBaseHandler();
        }

        public HttpMessageHandler GetBaseHandler(bool disableCompression)
        {
            // Unlike the parameterless overload, this one asks the client factory for trace
            // logging.
            return clientFactory.GetBaseHandler(enableTraceLog: true, disableCompression: disableCompression);
        }
    }
}
