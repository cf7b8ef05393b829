/*
 * Bridges HttpClient to a TElHTTPSClient by turning each HttpRequestMessage into a blocking client
 * call that runs on a background task and completes a TaskCompletionSource. SendAsync packs the
 * request, token and completion source into a SbbMessageState, and StartRequest builds a fresh
 * client per request. StartRequest copies proxy settings and headers onto that client, performs
 * the call, then rebuilds status, headers and body into an HttpResponseMessage. One certificate
 * validator, created in the constructor, is shared by every request; its OCSP and CRL hooks reuse
 * the same proxy settings for revocation lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mime;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;
using SBCertValidator;
using SBCRLStorage;
using SBHTTPCRL;
using SBHTTPOCSPClient;
using SBHTTPSClient;
using SBOCSPClient;
using SBSimpleSSL;
using SBSSLCommon;
using SBTypes;
using SBUtils;
using SBWinCertStorage;
using SBX509;
using SBX509Ext;

namespace NebulaCommunication.XP {
    /// <summary>
    /// Implementation of HttpMessageHandler that can use SBB TElHTTPSClient
    /// </summary>
    public class SbbClientMessageHandler : HttpMessageHandler {
        /// <summary>
        /// One static logger is shared by all handler instances; debug messages trace each stage of
        /// a request.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("SbbClientMessageHandler");
        /// <summary>
        /// Created once in the constructor and reused by every request this handler sends, so the
        /// event handlers added in StartRequest attach to this shared object.
        /// </summary>
        private TElX509CertificateValidator certificateValidator;

        /// <summary>
        /// Proxy web client uses
        /// </summary>
        public IWebProxy Proxy { get; set; }

        /// <summary>
        /// Use proxy or not
        /// </summary>
        public bool UseProxy { get; set; }

        /// <summary>
        /// if this flag is set, the client will automatically redirect requests to the URIs specified in the Location header of the response. 
        /// </summary>
        public bool AllowAutoRedirect { get; set; }

        /// <summary>
        /// returns whether proxy is set and in use
        /// </summary>
        public bool IsProxyInUse { get { return UseProxy && (Proxy != null);} }

        /// <summary>
        /// Entries are lower case because SetRequestHeaders lower-cases each header name before
        /// looking it up here; these headers map to typed request parameters instead of raw header
        /// lines.
        /// </summary>
        private readonly IList<string> KnownHeaders = new[] {"authorization", "user-agent", "accept", "accept-language", "if-modified-since"};
        /// <summary>
        /// Default Constructor
        /// </summary>
        public SbbClientMessageHandler() {
            // The license key is set before any other library object is created in this
            // constructor.
            SBUtils.__Global.SetLicenseKey("YOUR_SECUREBLACKBOX_LICENSE_KEY");
            certificateValidator = new TElX509CertificateValidator();
            // The Windows certificate stores are loaded and enabled, so server chains are checked
            // against the machine's trusted roots in Client_OnCertificateValidate.
            certificateValidator.InitializeWinStorages(); 
            certificateValidator.UseSystemStorages = true;
            // Registering these factories lets the validator create HTTP-based CRL retrievers and
            // OCSP clients, which the OnBefore hooks later point at the proxy.
            SBHTTPCRL.__Global.RegisterHTTPCRLRetrieverFactory();
            SBHTTPOCSPClient.__Global.RegisterHTTPOCSPClientFactory();
        }

        /// <summary>
        /// Sends requests. 
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns></returns>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
            // The caller awaits only this completion source; StartRequest sets its result,
            // cancellation or exception exactly once through the TrySet methods.
            var tcs = new TaskCompletionSource<HttpResponseMessage>();
            var state = new SbbMessageState {
                                                    Tcs = tcs,
                                                    CancellationToken = cancellationToken,
                                                    Request = request,
                                                    SyncObject = new object()
                                                };

            // The blocking client call runs on a separate task; the caller only sees tcs.Task. If
            // the token is already cancelled, StartRequest still runs and cancels tcs.
            Task.Factory.StartNew(s => {
                                      StartRequest(s);
                                  }, state, CancellationToken.None);
            // Returns at once without waiting for the background task, so SendAsync itself never
            // blocks.
            return tcs.Task;
        }
        private void StartRequest(object obj) {
            // Returns without touching any completion source when the state is missing, so such a
            // task would never complete.
            var state = obj as SbbMessageState;
            if (state == null) {
                log.Debug("Null state");
                return;
            }
            try {
                // The hooks are added per request and removed in the finally block, so revocation
                // clients get the proxy only while this request runs.
                certificateValidator.OnBeforeOCSPClientUse += CertificateValidator_OnBeforeOCSPClientUse;
                certificateValidator.OnBeforeCRLRetrieverUse += CertificateValidator_OnBeforeCRLRetrieverUse;
                // A new client per request keeps headers, output stream and proxy settings from
                // leaking between requests.
                using (var client = new TElHTTPSClient()) {
                    client.OnRedirection += OnClientRedirect;
                    var response = new HttpResponseMessage();
                    var responseStream = new MemoryStream();
                    client.Versions = 24;
                    client.OnCertificateValidate += Client_OnCertificateValidate;
                    // The whole response body is buffered in memory; SetResponseContent rewinds
                    // and reads it after the call.
                    client.OutputStream = responseStream;
                    // handle proxy
                    SetWebProxy(client);
                    // set request headers
                    SetRequestHeaders(state, client);
                    if (state.Request.Content != null && state.Request.Content.Headers.ContentType != null)
                    {
                        // Content with no Content-Type header leaves the client's content type unset.
                        client.RequestParameters.ContentType = state.Request.Content.Headers.ContentType.ToString();
                    }
                    // This is the last point where cancellation avoids the network call; once
                    // PerformCall starts it runs to completion.
                    if (state.CancellationToken.IsCancellationRequested) {
                        state.Tcs.TrySetCanceled();
                        return;
                    }
                    var resultCode = PerformCall(state, client);
                    // If cancellation arrived during the blocking call, the finished response is
                    // discarded and the task is cancelled instead.
                    if (!state.CancellationToken.IsCancellationRequested) {
                        // The client's numeric result is cast straight to HttpStatusCode, e.g. 404
                        // becomes NotFound.
                        response.StatusCode = (HttpStatusCode) resultCode;

                        ContentType responseContentType = null;
                        responseContentType = SetResponseHeaders(client, response, responseContentType);
                        SetResponseContent(response, responseStream, responseContentType);
                        state.Tcs.TrySetResult(response);
                    }
                    else {
                        state.Tcs.TrySetCanceled();
                    }
                    client.OnRedirection -= OnClientRedirect;
                    client.OnCertificateValidate -= Client_OnCertificateValidate;
                }
            }
            catch (Exception e) {
                log.Error("Error performing Http call", e);
                state.Tcs.TrySetException(e);
            }
            finally {
                certificateValidator.OnBeforeOCSPClientUse -= CertificateValidator_OnBeforeOCSPClientUse;
                certificateValidator.OnBeforeCRLRetrieverUse -= CertificateValidator_OnBeforeCRLRetrieverUse;
            }

        }

        private void OnClientRedirect(object Sender, string OldURL, ref string NewURL, ref bool AllowRedirection) {
            // The property is read at redirect time, so changing AllowAutoRedirect affects
            // requests already in flight.
            AllowRedirection = AllowAutoRedirect;
        }

        private void SetWebProxy(TElHTTPSClient client) {
            if (IsProxyInUse) {
                // Only a WebProxy instance is applied; another IWebProxy implementation leaves the
                // client's proxy setting untouched.
                var webProxy = Proxy as WebProxy;
                if (webProxy != null) {
                    log.Debug("Setting proxy");
                    // Proxy credentials are copied only when they are a NetworkCredential; any
                    // other credential type sends no proxy login.
                    var credential = webProxy.Credentials as NetworkCredential;
                    if (credential != null) {
                        client.HTTPProxyUsername = credential.UserName;
                        client.HTTPProxyPassword = credential.Password;
                        client.HTTPProxyAuthentication = 1;
                    }
                    else {
                        client.HTTPProxyAuthentication = 0;
                    }
                    client.HTTPProxyHost = webProxy.Address.Host;
                    client.HTTPProxyPort = webProxy.Address.Port;
                    client.UseHTTPProxy = true;
                }
            }
            else {
                client.UseHTTPProxy = false;
            }
        }

        /// <summary>
        /// Maps the HTTP method to the matching blocking client call and returns its result code.
        /// </summary>
        private static int PerformCall(SbbMessageState state, TElHTTPSClient client) {
            log.Debug(string.Format("Http Method {0}", state.Request.Method));
            if (state.Request.Method == HttpMethod.Get) {
                return client.Get(state.Request.RequestUri.ToString());
            }
            if (state.Request.Method == HttpMethod.Post) {
                // The request content is copied into memory and rewound so the client reads the
                // body from its start; a POST or PUT with no content throws here.
                var inputStream = new MemoryStream();
                state.Request.Content.CopyToAsync(inputStream).Wait();
                inputStream.Seek(0, SeekOrigin.Begin);
                return client.Post(state.Request.RequestUri.ToString(), inputStream, false);
            }
            if (state.Request.Method == HttpMethod.Put) {
                var inputStream = new MemoryStream();
                state.Request.Content.CopyToAsync(inputStream).Wait();
                inputStream.Seek(0, SeekOrigin.Begin);
                return client.Put(state.Request.RequestUri.ToString(), inputStream, false);
            }
            if (state.Request.Method == HttpMethod.Delete) {
                return client.Delete(state.Request.RequestUri.ToString());
            }

            // Any method other than GET, POST, PUT and DELETE, such as HEAD, faults the task with
            // the method name.
            throw new NotImplementedException(state.Request.Method.Method);
        }

        private static void SetResponseContent(HttpResponseMessage response, MemoryStream responseStream,
                                               ContentType contentType) {
            // The client wrote into this stream, so it must be rewound before reading or the body
            // would come back empty.
            responseStream.Seek(0, SeekOrigin.Begin);
            // With no Content-Type from SetResponseHeaders, no content is assigned to the
            // response.
            if (contentType != null) {
                log.Debug("Setting response content");
                // A declared charset makes the body get decoded to a string here, and the new
                // StringContent keeps the media type and encoding. Without a charset the raw bytes
                // are passed through.
                if (!string.IsNullOrEmpty(contentType.CharSet)) {
                    // An unknown charset name throws here, which StartRequest turns into a faulted
                    // task.
                    var reader = new StreamReader(responseStream, System.Text.Encoding.GetEncoding(contentType.CharSet));
                    var result = reader.ReadToEnd();
                    response.Content = new StringContent(result, reader.CurrentEncoding, contentType.MediaType);
                }
                else {
                    response.Content = new StreamContent(responseStream);
                    response.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(contentType.ToString());
                }
            }
        }

        /// <summary>
        /// Copies raw header lines into the response and returns the Content-Type, which the
        /// response header collection will not accept.
        /// </summary>
        private static ContentType SetResponseHeaders(TElHTTPSClient client, HttpResponseMessage response,
                                                       ContentType contentType) {
            log.Debug("Setting response headers");
            foreach (string item in client.ResponseHeaders) {
                if (item.Contains(":")) {
                    var heading = item.Split(new[] { ':' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (heading.Length == 1) {
                        continue;
                    }
                    // Content headers are rejected by response.Headers; of those, only
                    // Content-Type is captured here, and other rejected lines are not kept.
                    if (!response.Headers.TryAddWithoutValidation(heading[0], heading[1].TrimStart())) {
                        if (string.Equals(heading[0], "Content-Type", StringComparison.OrdinalIgnoreCase)) {
                            contentType = new ContentType(heading[1].TrimStart());
                            log.Debug(string.Format("Content-Type : {0}", contentType));
                        }
                    }
                }
            }
            return contentType;
        }

        private void SetRequestHeaders(SbbMessageState state, TElHTTPSClient client) {
            foreach (var header in state.Request.Headers) {
                // Header names are compared in lower case, so "User-Agent" and "user-agent" take
                // the same branch.
                var key = header.Key.ToLower();
                if (KnownHeaders.Contains(key)) {
                    if (key == "authorization") {
                        client.RequestParameters.Authorization = string.Join(" ", header.Value);
                    }
                    else if (key == "user-agent") {
                        client.RequestParameters.UserAgent = string.Join(" ", header.Value);
                    }
                    else if (key == "accept") {
                        client.RequestParameters.Accept += string.Join(" ", header.Value);
                    }
                    else if (key == "accept-language") {
                        // Multiple language values are comma-joined, e.g. "en-US" and "fr" become
                        // "en-US,fr".
                        client.RequestParameters.AcceptLanguage = string.Join(",", header.Value);
                    }
                    else {
                        DateTime ifModifiedSince;
                        // Only the first value is parsed; a date that TryParse cannot read leaves
                        // IfModifiedSince unset.
                        if (key == "if-modified-since" && DateTime.TryParse(header.Value.First(), out ifModifiedSince)) {
                            client.RequestParameters.IfModifiedSince = ifModifiedSince;
                        }
                    }
                }
                else {
                    // Other headers become raw "Name: value" lines with values joined by
                    // semicolons, e.g. values "a" and "b" give "X-Test: a;b".
                    client.RequestHeaders.Add(string.Format("{0}: {1}", header.Key, string.Join(";", header.Value)));
                }
            }
            // Content headers such as Content-Length are added as raw lines as well, alongside the
            // ContentType already set in StartRequest.
            if (state.Request.Content != null) {
                foreach (var header in state.Request.Content.Headers) {
                    client.RequestHeaders.Add(string.Format("{0}: {1}", header.Key, string.Join(";", header.Value)));
                }
            }
        }

        private void CertificateValidator_OnBeforeOCSPClientUse(object Sender, TElX509Certificate Certificate, TElX509Certificate CACertificate, string OCSPLocation, ref TElOCSPClient OCSPClient)
        {
            // Only HTTP-based OCSP clients are adjusted, so revocation checks go through the same
            // proxy as the request.
            var client = OCSPClient as TElHTTPOCSPClient;
            if (client != null && client.HTTPClient != null) {
                log.Debug("Setting proxy for OCSP Client.");
                SetWebProxy(client.HTTPClient);
            }
        }

        private void CertificateValidator_OnBeforeCRLRetrieverUse(object Sender, TElX509Certificate Certificate, TElX509Certificate CACertificate, TSBGeneralName NameType, string Location, ref TElCustomCRLRetriever Retriever)
        {
            // As with OCSP, only an HTTP CRL retriever gets the proxy settings.
            var retriever = Retriever as TElHTTPCRLRetriever;
            if (retriever != null && retriever.HTTPClient != null) {
                log.Debug("Setting proxy for CRL Retriever.");
                SetWebProxy(retriever.HTTPClient);
            }
        }

        private void Client_OnCertificateValidate(object sender, TElX509Certificate X509Certificate, ref bool validate) {
            // Starts as invalid so validation fails unless ValidateForSSL reports cvOk.
            var ok = TSBCertificateValidity.cvInvalid;
            var invalidReason = 0;

            var client = sender as TElHTTPSClient;

            log.Debug(string.Format("Validating Cert, subject name: {0}", X509Certificate.SubjectName));
            // Full validation runs when the certificate has no chain or is the first certificate
            // of its chain.
            if (X509Certificate.Chain == null || (object)X509Certificate.Chain.get_Certificates(0) == (object)X509Certificate) {
                // Checks the certificate for the server role against the connected host name and
                // IP at the current time, using the system stores enabled in the constructor.
                certificateValidator.ValidateForSSL(X509Certificate, client.RemoteHost, client.RemoteIP, TSBHostRole.hrServer, null,
                                                    true, System.DateTime.Now, ref ok, ref invalidReason);
                log.Debug(string.Format("Certificate auth: {0}:{1}", ok, invalidReason));
                validate = ok == TSBCertificateValidity.cvOk;
            }
            else {
                validate = true;
            }
            log.Debug(string.Format("Cert valid = {0}", validate));
        }

    }
}
