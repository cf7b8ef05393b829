/*
 * Checks incoming WCF requests against issued keys. The endpoint behavior attaches an inspector to
 * each endpoint dispatcher it is applied to. The inspector compares the request's Authentication
 * header with a shared static key list that LicensePipe fills through AddLicenseKey. A request
 * without a matching key has its instance context aborted.
 */
namespace EAEngine.Communication
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;


    using log4net;

    public class ServerAuthenticationBehavior : IEndpointBehavior
    {
        private static readonly ILog log = LogManager.GetLogger("AuthenticationBehavior");

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        /// <summary>
        /// Each call adds a new inspector instance, but all instances read the same static key
        /// list.
        /// </summary>
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            //This is where multiple MessageInspectors can be added
            var licenseMessageInspector = new ServerAuthenticationMessageInspector();
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(licenseMessageInspector);
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }

    public class ServerAuthenticationMessageInspector : IDispatchMessageInspector
    {
        private static readonly ILog log = LogManager.GetLogger("MessageInspector");
        
        private const string HeaderKey = "Authentication";
        /// <summary>
        /// Private, so AddLicenseKey is its only writer; keys are appended and never removed, and a
        /// repeated key is stored twice.
        /// </summary>
        private static List<string> licenses = new List<string>();

        public static void AddLicenseKey(string license)
        {
            lock (licenses)
            {
                licenses.Add(license);
            }
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            // Looks for a header named Authentication with an empty namespace; FindHeader returns
            // -1 when none is present.
            var keyIndex = request.Headers.FindHeader(HeaderKey, string.Empty);

            // A missing or empty header aborts the instance context and returns null as the
            // correlation state, which BeforeSendReply ignores.
            if (keyIndex < 0 || string.IsNullOrEmpty(request.Headers.GetHeader<string>(keyIndex)))
            {
                log.Info("Invalid key, Access Denied!");
                instanceContext.Abort();
                return null;
            }

            string key = request.Headers.GetHeader<string>(keyIndex);

            var isValidKey = false;
            if (!string.IsNullOrEmpty(key))
            {
                // Contains is an exact, case-sensitive match against the issued keys.
                isValidKey = licenses.Contains(key);
            }

            if (!isValidKey)
            {
                log.Info("received Request! From " + request.Headers.GetHeader<string>(keyIndex) + " and Access Denied!\n");
                instanceContext.Abort();
            }

            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
        }
    }
}
