/*
 * Talks to an update service over HTTP. An UpdateRequest is serialized to JSON and posted to a
 * manifest endpoint, and the JSON reply is read into UpdateResponse, Manifest, Package and
 * AvailablePackage objects. Package files are then fetched by URL into a caller's stream, either
 * all at once or in chunks with percent progress. SiriusClient builds its HttpClients over one
 * shared base handler, with HttpMessageLoggingHandler in front when a logger was given. Set Host,
 * ConsumerApiToken and Timeout before the first call.
 */
using System;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net;
using System.Threading;
using System.IO;
using System.Text;
using System.Net.Http.Headers;
using System.Linq;

namespace Sirius
{
	/// <summary>
	/// No JsonProperty attributes here or in UpdateRequest, so the JSON keys are exactly these
	/// lower-case property names, such as os_version and installation_token.
	/// </summary>
	public class InstalledPackage
	{
		public string name { get; set; }
		public string semver { get; set; }
		public string channel { get; set; }
	}

	public class UpdateRequest
	{
		public string product { get; set; }
		public string build { get; set; }
		public string semver { get; set; }
		public string os_version { get; set; }
		public string installation_token { get; set; }
		public InstalledPackage[] installed_packages { get; set; }
	}

	/// <summary>
	/// Logs each outgoing request's URI, headers and body before handing it to the inner handler;
	/// responses are not logged here.
	/// </summary>
	public class HttpMessageLoggingHandler : DelegatingHandler
	{
		readonly ISiriusLogger logger;

		public HttpMessageLoggingHandler(HttpMessageHandler innerHandler, ISiriusLogger logger) : base(innerHandler)
        {
            this.logger = logger;
        }

		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			logger.LogInfo(string.Format("Sending request to {0}", request.RequestUri));
			if(request.Headers != null)
			{
				var lines = new System.Collections.Generic.List<string>();
				lines.Add("Headers");
				foreach(var h in request.Headers)
				{
					var vals = default(string);
					// For a 10-character Authorization value the log shows ***** followed by
					// characters 6 to 9, the four before the last; a value of five characters or
					// fewer shows only *****.
					if(string.Equals(h.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
					{
						var str = string.Join(",", h.Value.ToArray());
						vals = "*****";
						if(str.Length > 5)
						{
							vals += str.Substring(str.Length - 5, 4);
						}

					}
					else if( h.Value != null)
					{
						vals = string.Join(",", h.Value.ToArray());
					}
					// A header whose value list is null is written as its key and an equals sign
					// with nothing after it.
					lines.Add(string.Format("{0}={1}", h.Key, vals));
				}
				logger.LogInfo(string.Join(Environment.NewLine, lines));
			}

			if(request.Content != null)
			{
				var task = request.Content.ReadAsStringAsync();
				// Blocks until the body text is read, so it is logged before the request is passed
				// on.
				task.Wait();
				logger.LogInfo(string.Format("Request content {0}", maskContent(task.Result)));
			}
			return base.SendAsync(request, cancellationToken);
		}

		/// <summary>
		/// Replaces a top-level installation_token value with ***** and returns the JSON in compact
		/// form. Only the top level is checked, so a nested field of that name is kept. Text that
		/// does not parse as a JSON object, including an empty body, is returned unchanged.
		/// </summary>
		private static string maskContent(string content)
		{
			try
			{
				var obj = Newtonsoft.Json.Linq.JObject.Parse(content);
				if (obj["installation_token"] != null)
				{
					obj["installation_token"] = "*****";
				}
				return obj.ToString(Formatting.None);
			}
			catch (JsonException)
			{
				return content;
			}
		}
	}

	/// <summary>
	/// Reply types: JsonProperty maps the service's snake_case keys onto these PascalCase
	/// properties.
	/// </summary>
	public class FileHash
	{
		[JsonProperty(PropertyName = "url")]
		public string Url { get; set; }
		[JsonProperty(PropertyName = "file_size")]
		public UInt64 FileSize { get; set; }
		[JsonProperty(PropertyName = "original_filename")]
		public string OriginalFilename { get; set; }
		[JsonProperty(PropertyName = "content_type")]
		public string ContentType { get; set; }
	}

	public class AvailablePackage
	{
		[JsonProperty(PropertyName = "semver")]
		public string Semver { get; set; }
		[JsonProperty(PropertyName = "channel")]
        public string Channel { get; set; }
		[JsonProperty(PropertyName = "incremental")]
        public bool Incremental { get; set; }
		[JsonProperty(PropertyName = "file_hash")]
        public FileHash FileHash { get; set; }
		[JsonProperty(PropertyName = "md5")]
		public string Md5 { get; set; }
		[JsonProperty(PropertyName = "sha256")]
		public string Sha256 { get; set; }
	}

	public class Package
	{
		[JsonProperty(PropertyName = "name")]
		public string Name { get; set; }
		[JsonProperty(PropertyName = "available_packages")]
        public AvailablePackage[] AvailablePackages { get; set; }
	}

	public class Manifest
	{
		[JsonProperty(PropertyName = "product")]
		public string Product { get; set; }
		[JsonProperty(PropertyName = "build")]
        public string Build { get; set; }
		[JsonProperty(PropertyName = "semver")]
        public string Semver { get; set; }
		[JsonProperty(PropertyName = "packages")]
        public Package[] Packages { get; set; }
	}

	public class UpdateResponse
	{
		/// <summary>
		/// These two keys are mapped with a capital first letter, unlike the other reply types.
		/// </summary>
		[JsonProperty(PropertyName = "Status")]
		public string Status { get; set; }
		[JsonProperty(PropertyName = "Manifest")]
        public Manifest Manifest { get; set; }
		
	}

	/// <summary>
	/// Holds one HttpClient for update checks and one for downloads, each created on first use
	/// and again whenever Timeout has changed.
	/// </summary>
	public class SiriusClient
	{
		private readonly ISiriusLogger logger;
		/// <summary>
		/// Two minutes by default. It is copied onto each HttpClient, and a change causes the next
		/// call to build a new client.
		/// </summary>
		public TimeSpan Timeout { get; set; } = new TimeSpan(0, 2, 0);
		public string ConsumerApiToken { get; set; }
		public Uri Host { get; set; }


		HttpClient downloadClient;
		HttpClient siriusHttpClient;
		/// <summary>
		/// Every client this instance builds shares this handler; a client already built keeps the
		/// handler it was given.
		/// </summary>
		HttpMessageHandler baseHandler = new HttpClientHandler();

		/// <summary>
		/// With no logger, no logging handler is inserted and LogInfo and LogError do nothing.
		/// </summary>
		public SiriusClient()
		{
		}

		public SiriusClient(ISiriusLogger logger)
		{
			this.logger = logger;
		}

		public virtual Task<UpdateResponse> CheckForUpdates(UpdateRequest ur, CancellationToken cancel)
		{
			// Same as the overload below, with metering not ignored.
			return CheckForUpdates(ur, false, cancel);
		}

		/// <summary>
		/// Posts ur to /api/v1/updates/manifest relative to Host and returns the parsed reply; a
		/// reply body of null gives a null result. A non-success status throws from
		/// EnsureSuccessStatusCode, and that error is logged with its status and rethrown.
		/// </summary>
		public virtual async Task<UpdateResponse> CheckForUpdates(UpdateRequest ur, bool ignoreMetering, CancellationToken cancel)
		{
			HttpStatusCode? statusCode = null;
			try {
				UpdateResponse ret = null;
				var client = getSiriusHttpClient(ignoreMetering);
				var httpContent = new StringContent(JsonConvert.SerializeObject(ur), Encoding.UTF8, "application/json");
				var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/updates/manifest") { Content = httpContent };
				request.Headers.Add("ignore-metering", ignoreMetering ? "true" : "false");
				var httpResponse = await client.SendAsync(request, cancel);
				LogInfo(string.Format("Response status code {0}", httpResponse.StatusCode));
				// Recorded so that a failure after the response arrived is logged with its status;
				// it stays null when sending fails.
				statusCode = httpResponse.StatusCode;
				httpResponse.EnsureSuccessStatusCode();
				var body = await httpResponse.Content.ReadAsStringAsync();
				LogInfo(string.Format("Response body {0}", body));
				ret = JsonConvert.DeserializeObject<UpdateResponse>(body);
				return ret;
			} catch (TaskCanceledException e) {
				// HttpClient reports its own Timeout as TaskCanceledException. If the caller's
				// token is not cancelled, the timeout caused it, so a TimeoutException naming the
				// limit is thrown. Exceptions thrown from this catch skip the general handler
				// below, so neither case is logged.
				if (cancel.IsCancellationRequested)
				{
					throw;
				}
				throw new TimeoutException(string.Format("Http request timed out({0})", Timeout), e);
			} catch(Exception e) {
				LogError("Error checking for updates", statusCode, e);
				throw;
			}
		}

		/// <summary>
		/// Without a completion option GetAsync waits for the whole body, so Timeout covers the
		/// full download. The body is then copied into strm, which is not rewound.
		/// </summary>
		public virtual async Task DownloadFile(Uri uri, Stream strm, CancellationToken cancel)
		{
			HttpStatusCode? statusCode = null;

			try {
				var client = getDownloadClient();
				var httpResponse = await client.GetAsync(uri, cancel);
				// Disposes the response once the copy has finished or failed.
				using (httpResponse) {
					LogInfo(string.Format("Response status code {0}", httpResponse.StatusCode));
					statusCode = httpResponse.StatusCode;
					httpResponse.EnsureSuccessStatusCode();
					await httpResponse.Content.CopyToAsync(strm);
				}
			} catch (TaskCanceledException e) {
				if (cancel.IsCancellationRequested)
				{
					throw;
				}
				throw new TimeoutException(string.Format("Http request timed out({0})", Timeout), e);
			} catch(Exception e) {
				LogError("Error Downloading", statusCode, e);
				throw;
			}
		}

		public virtual async Task DownloadFileAsync(Uri uri, Stream strm, CancellationToken token, IProgress<double> progress) {
			HttpStatusCode? statusCode = null;

			try
			{
				var client = getDownloadClient();
				var httpResponse = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
				LogInfo(string.Format("Response status code {0}", httpResponse.StatusCode));
				statusCode = httpResponse.StatusCode;
				httpResponse.EnsureSuccessStatusCode();
				// -1 when the server sends no Content-Length, which turns progress reporting off.
				var contentLength = httpResponse.Content.Headers.ContentLength.HasValue ? httpResponse.Content.Headers.ContentLength.Value : -1;
				var canReportProgress = progress != null && contentLength != -1;
				using (var stream = await httpResponse.Content.ReadAsStreamAsync())
				{
					var totalBytes = 0L;
					var buffer = new byte[4096];
					int bytesRead;
					while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
					{
						// Bytes are written synchronously before they are counted, so reported
						// progress never runs ahead of strm.
						strm.Write(buffer, 0, bytesRead);
						totalBytes += bytesRead;
						if (canReportProgress)
						{
							// Percent of Content-Length: 2048 of 8192 bytes reports 25.0.
							progress.Report((totalBytes * 1.0) / (contentLength * 1.0) * 100);
						}
						// This throws OperationCanceledException rather than
						// TaskCanceledException, so a cancel caught here goes through the general
						// catch and is logged as an error.
						token.ThrowIfCancellationRequested();
					}
				}
			}
			catch (TaskCanceledException e)
			{
				// Checks the caller's token, so a timeout still becomes TimeoutException.
				if (token.IsCancellationRequested)
				{
					throw;
				}
				throw new TimeoutException(string.Format("Http request timed out({0})", Timeout), e);
			}
			catch (Exception e)
			{
				LogError("Error Downloading Async", statusCode, e);
				throw;
			}
		}

		/// <summary>
		/// Takes effect only for clients built after this call.
		/// </summary>
		public void SetBaseHttpHandler(HttpMessageHandler handler)
		{
			baseHandler = handler;
		}

		/// <summary>
		/// Builds a new HttpClient over baseHandler, with the logging handler in front of it when a
		/// logger exists.
		/// </summary>
		HttpClient getClient()
		{
			if (logger != null)
			{
				return new HttpClient(new HttpMessageLoggingHandler(baseHandler, logger));
			}
			return new HttpClient(baseHandler);
		}

		HttpClient getSiriusHttpClient(bool ignoreMetering = false)
		{
			// Host, token and headers are read only when the client is first built. Later changes
			// to these properties do not reach an existing client; the ignore-metering value set
			// here is replaced by the header each update check sets on its own request. A changed
			// Timeout gets a new client, as a client that has sent a request can't take a new one.
			if(siriusHttpClient == null || siriusHttpClient.Timeout != Timeout) {
				siriusHttpClient = getClient();
				siriusHttpClient.Timeout = Timeout;
				siriusHttpClient.BaseAddress = Host;
				siriusHttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
				siriusHttpClient.DefaultRequestHeaders.Add("Authorization", string.Format("Token token=\"{0}\"", ConsumerApiToken));
				siriusHttpClient.DefaultRequestHeaders.Add("ignore-metering", ignoreMetering ? "true" : "false");
			}
			return siriusHttpClient;
		}

		/// <summary>
		/// No base address or default headers are set, so download URIs must be absolute and carry
		/// no Authorization header.
		/// </summary>
		HttpClient getDownloadClient()
		{
			if(downloadClient == null || downloadClient.Timeout != Timeout) {
				downloadClient = getClient();
				downloadClient.Timeout = Timeout;
			}
			return downloadClient;
		}

		/// <summary>
		/// These helpers let every method log without checking for a missing logger itself.
		/// </summary>
		void LogInfo(string message)
		{
			if (logger != null) {
				logger.LogInfo(message);
			}
		}

		void LogError(string message, HttpStatusCode? statusCode, Exception exception)
		{
			if (logger != null)
			{
				logger.LogError(message, statusCode, exception);
			}
		}
	}
}
