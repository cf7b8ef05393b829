/*
 * Downloads a URL to a file in a given directory, either in ranged chunks or with one whole GET.
 * DownloadFileWithInfo asks ChooseDownloadStrategy, which sends a HEAD request for size, etag and
 * filename. It then either calls DownloadWholeFile or loops over DownloadChunk until the per-URL
 * DownloadData reports completion, and finally renames the temp file to the server's filename.
 * Chunk progress and per-URL partial-download failure counts live in static dictionaries shared by
 * every instance, each guarded by its own lock object. After MaxPartialDownloadTries failures,
 * later downloads of a URL go straight to the whole-file path; GlobalCleanup deletes temp files of
 * unfinished downloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using NebulaCommunication.IOWrappers;
using log4net;

namespace NebulaCommunication.Download
{
	public class PartialDownloader
	{
		/// <summary>
		/// Any URL containing this text, in any letter case, is fetched as a whole file by
		/// ChooseDownloadStrategy.
		/// </summary>
		internal const string awsUrl = "amazonaws";

		/// <summary>
		/// Result of DownloadFileWithInfo: the final file path, which is null when no data was
		/// obtained, and which download path produced it.
		/// </summary>
		public struct DownloadInfo
		{
			public DownloadInfo(string downloadedFilePath, bool usedWholeFileDownloader)
			{
				DownloadedFilePath = downloadedFilePath;
				UsedWholeFileDownloader = usedWholeFileDownloader;
			}

			public string DownloadedFilePath { get; private set; }
			public bool UsedWholeFileDownloader { get; private set; }
		}

		/// <summary>
		/// Decision made by ChooseDownloadStrategy. FileHeaderInfo carries the HEAD results that
		/// seed the chunk loop; it may be null when a whole-file download is chosen.
		/// </summary>
		public struct DownloadStrategy
		{
			public DownloadStrategy(bool useWholeFileDownloader, string logMessage, DownloadData fileHeaderInfo)
			{
				UseWholeFileDownloader = useWholeFileDownloader;
				LogMessage = logMessage;
				FileHeaderInfo = fileHeaderInfo;
			}

			public bool UseWholeFileDownloader { get; private set; }
			public string LogMessage { get; private set; }

			public DownloadData FileHeaderInfo { get; private set; }
		}

		private static readonly ILog log = LogManager.GetLogger("PartialDownloader");
		private readonly HttpClient client;
		private readonly string destinationDirectory;
		private readonly IFile fileWrapper;
		private readonly uint kbBufferSize;
		private readonly IPath pathWrapper;
		private readonly IStreamWriterFactory streamWriterFactory;
		/// <summary>
		/// Keyed by request URL, this holds the DownloadData of each chunked download, so later
		/// DownloadChunk calls resume at BytesRead. It is static, so it is shared across instances
		/// and guarded by sync.
		/// </summary>
		private static readonly Dictionary<string, DownloadData> urlDownloadProgress;
		private static readonly object sync = new object();
		/// <summary>
		/// Consecutive partial-download failures per request URL. A later partial success removes
		/// the entry. Guarded by syncPartialDownloadFailureCounter.
		/// </summary>
		private static readonly Dictionary<string, int> uriPartialDownloadFailureCounter;
		private static readonly object syncPartialDownloadFailureCounter = new object();
		public const int MaxPartialDownloadTries = 5;
		private const int MaxDownloadTries = 5;
		/// <summary>
		/// Per-instance retry count handed to FindAFileToWriteTo. It is reset at the start and end
		/// of each chunk loop, and raised on file-open failures and on overlong downloads.
		/// </summary>
		private int chunkTries;

		/// <summary>
		/// Chunk size in bytes: the default of 500 KB gives 500 * 1024 = 512000 bytes per range
		/// request.
		/// </summary>
		private long BufferSize
		{
			get { return kbBufferSize*(uint) 1024; }
		}

		static PartialDownloader()
		{
			urlDownloadProgress = new Dictionary<string, DownloadData>();
			uriPartialDownloadFailureCounter = new Dictionary<string, int>();
		}

		/// <summary>
		/// Passes null wrappers, so the real file, path and stream-writer implementations are used.
		/// </summary>
		public PartialDownloader(HttpClient client, string tempDir, uint? kbBufferSize)
			: this(client, null, null, null, tempDir, kbBufferSize)
		{
			log.Info("Partial downloader initialized with output directory default: " + tempDir);
		}

		/// <summary>
		/// Null wrappers fall back to the real file system implementations, and a null buffer size
		/// becomes 500 KB. This internal overload lets substitutes be injected.
		/// </summary>
		internal PartialDownloader(HttpClient client, IFile fileWrapper, IStreamWriterFactory streamWriterFactory,
			IPath pathWrapper, string tempDir, uint? kbBufferSize)
		{
			this.client = client;
			this.fileWrapper = fileWrapper ?? new FileWrapper();
			this.streamWriterFactory = streamWriterFactory ?? new StreamWriterFactory();
			this.pathWrapper = pathWrapper ?? new PathWrapper();

			destinationDirectory = tempDir;
			this.kbBufferSize = kbBufferSize ?? 500;
		}

		/// <summary>
		/// Chooses a whole-file download for AWS URLs, for URLs that have reached
		/// MaxPartialDownloadTries failures, and when HEAD yields nothing, a zero size or an
		/// exception. Otherwise it returns the chunked strategy together with the HEAD data.
		/// </summary>
		internal async Task<DownloadStrategy> ChooseDownloadStrategy(string requestUri,
			IEnumerable<KeyValuePair<string, string>> headers)
		{
			//AWS urls are always downloaded as a whole file
			if (requestUri != null && requestUri.IndexOf(awsUrl, StringComparison.InvariantCultureIgnoreCase) >= 0)
			{
				return new DownloadStrategy(true, "AWS not supported for partial download yet", null);
			}

			if (uriPartialDownloadFailureCounter.ContainsKey(requestUri)
				&& uriPartialDownloadFailureCounter[requestUri] >= MaxPartialDownloadTries)
			{
				return
					new DownloadStrategy(true, string.Format(
						"PartialDownloader has failed {0} times for '{1}'; switching to DownloadWholeFile Strategy",
						uriPartialDownloadFailureCounter[requestUri], requestUri), null);
			}

			DownloadData data = null;
			try
			{
				// first call HEAD to see how big the file is
				data = await CallHead(requestUri, headers);
				if (data == null)
				{
					return
						new DownloadStrategy(true, "Could not obtain file headers for '" + requestUri + "'; switching to DownloadWholeFile Strategy", null);
				}
				// Zero also covers a missing Content-Length, because CallHead defaults it to 0.
				// Byte ranges cannot be planned without a size.
				if (data.TotalBytes == 0)
				{
					return
						new DownloadStrategy(true, "Could not obtain file size for '" + requestUri + "'; switching to DownloadWholeFile Strategy", data);
				}

				log.Info(string.Format("Total size for remote file '{0}' is {1} bytes", data?.SourceFilename, data?.TotalBytes));
			}
			catch (Exception e)
			{
				// The exception is swallowed and data stays null, so the final return selects a
				// whole-file download.
				log.Warn("Unexpected error obtaining file headers for '" + requestUri + "'", e);
			}

			return new DownloadStrategy(data == null, string.Empty, data);
		}

		public async Task<string> DownloadFile(string requestUri, CancellationToken cancellationToken,
			IEnumerable<KeyValuePair<string, string>> headers)
		{
			return (await DownloadFileWithInfo(requestUri, cancellationToken, headers)).DownloadedFilePath;
		}

		/// <summary>
		/// Throws InvalidOperationException if the same URL is already mid-download. On the chunked
		/// path, a null result or an escaping exception adds to the URL's failure count, while a
		/// success clears it. Exceptions are rethrown after counting.
		/// </summary>
		public async Task<DownloadInfo> DownloadFileWithInfo(string requestUri, CancellationToken cancellationToken,
			IEnumerable<KeyValuePair<string, string>> headers)
		{
			var usedWholeFileDownloader = false;
			lock (sync)
			{
				// Only an entry marked IsDownloading blocks the call. An idle entry left by an
				// earlier failure is picked up and resumed by DownloadChunk.
				if (urlDownloadProgress.ContainsKey(requestUri) && urlDownloadProgress[requestUri].IsDownloading)
				{
					throw new InvalidOperationException("Download from " + requestUri + " already in progress");
				}
			}
			try
			{
				// Cancelling drops the URL's progress entry, so a later call starts afresh instead
				// of resuming. The registration is disposed when the using block ends.
				using (cancellationToken.Register(url =>
				{
					lock (sync)
					{
						urlDownloadProgress.Remove((string) url);
					}
				}, requestUri))
				{
					DownloadStrategy downloadStrategy = await ChooseDownloadStrategy(requestUri, headers);

					DownloadData localHeaderData = null;
					if (downloadStrategy.UseWholeFileDownloader)
					{
						log.Info(downloadStrategy.LogMessage);
						usedWholeFileDownloader = true;
						localHeaderData = await DownloadWholeFile(requestUri, cancellationToken, headers);
					}
					else
					{
						// Ranges are requested from the URI reported by HEAD, while progress stays
						// keyed by the original URL.
						var actualUri = downloadStrategy.FileHeaderInfo.ActualUri;

						// One buffer is reused by every chunk of this download.
						var buffer = new byte[BufferSize];
						log.Info("Begin partial downloading from " + requestUri + "." +
						         (requestUri.Equals(actualUri)
							         ? string.Empty
							         : " Actual URI: " + actualUri));
						// chunkTries starts at zero for each download, because FindAFileToWriteTo
						// and overflow handling raise it.
						chunkTries = 0;
						do
						{
							// Each pass requests the next range. The loop ends on completion, on a
							// null result (server ignored ranges, changed etag, relocated file or
							// overshoot), or on cancellation.
							localHeaderData = await DownloadChunk(requestUri, actualUri, buffer, cancellationToken, headers,
								downloadStrategy.FileHeaderInfo);
							log.Info(string.Format("Download progress - {0} of {1}", localHeaderData?.BytesRead,
								localHeaderData?.TotalBytes));
							// A result with nothing read and no known size is treated as no data,
							// which ends the loop.
							if (localHeaderData != null && localHeaderData.BytesRead == 0 && localHeaderData.TotalBytes == 0)
							{
								localHeaderData = null;
							}
						} while (localHeaderData != null && !localHeaderData.IsDownloadComplete && !cancellationToken.IsCancellationRequested);
						chunkTries = 0;
						// Cancellation leaves the loop quietly, so it is raised here as
						// OperationCanceledException, and the outer catch counts it as a partial
						// failure.
						cancellationToken.ThrowIfCancellationRequested();
					}
					// DownloadWholeFile returns an object or throws, so this branch is reached
					// only from the chunked path.
					if (localHeaderData == null)
					{
						log.Error("No download data available");
						if (!usedWholeFileDownloader)
						{
							lock (syncPartialDownloadFailureCounter)
							{
								if (uriPartialDownloadFailureCounter.ContainsKey(requestUri))
								{
									uriPartialDownloadFailureCounter[requestUri]++;
									log.Debug(string.Format("Partial download strategy for '{0}' has failed {1} times in a row",
										requestUri,
										uriPartialDownloadFailureCounter[requestUri]));
								}
								else
								{
									uriPartialDownloadFailureCounter[requestUri] = 1;
									log.Debug("Partial download strategy for '" + requestUri + "' has failed");
								}
							}
						}
						return new DownloadInfo(null, usedWholeFileDownloader);
					}
					// A successful chunked download resets the failure count for this URL.
					if (!usedWholeFileDownloader)
					{
						lock (syncPartialDownloadFailureCounter)
						{
							if (uriPartialDownloadFailureCounter.ContainsKey(requestUri))
							{
								log.Debug(
									string.Format("After failing {0} times, partial download strategy for '{1}' has succeeded",
										uriPartialDownloadFailureCounter[requestUri], requestUri));
								uriPartialDownloadFailureCounter.Remove(requestUri);
							}
						}
					}

					// Defaults to the temp path, which is kept when there is no usable source
					// filename.
					var tempFileRenamedTargetPath = localHeaderData.TempPath;
					if (fileWrapper.Exists(localHeaderData.TempPath))
					{
						// Path.GetFileName strips directory parts from the server-supplied name,
						// so the target stays in destinationDirectory; "." and ".." are rejected
						// below.
						var sourceFileName = string.IsNullOrEmpty(localHeaderData.SourceFilename)
							? null
							: Path.GetFileName(localHeaderData.SourceFilename);
						if (!string.IsNullOrEmpty(sourceFileName) && sourceFileName != "." && sourceFileName != "..")
						{
							log.Info("Copying " + tempFileRenamedTargetPath + " to " + sourceFileName);
							tempFileRenamedTargetPath = pathWrapper.Combine(destinationDirectory, sourceFileName);
							int count = 1;
							var fileNameOnly = pathWrapper.GetFileNameWithoutExtension(tempFileRenamedTargetPath);
							var extension = pathWrapper.GetExtension(tempFileRenamedTargetPath);
							// Existing names get a numbered suffix: if setup.exe exists,
							// setup(1).exe is tried, then setup(2).exe, until a free name is
							// found.
							while (fileWrapper.Exists(tempFileRenamedTargetPath))
							{
								tempFileRenamedTargetPath = pathWrapper.Combine(destinationDirectory,
									string.Format("{0}({1}){2}", fileNameOnly, count++, extension));
							}
							log.Info("Let's get the file in the right spot File.Move(" + localHeaderData.TempPath + ", " +
							         tempFileRenamedTargetPath + ")");
							fileWrapper.Move(localHeaderData.TempPath, tempFileRenamedTargetPath);
						}
						else
						{
							log.Info("Source filename was empty, using temporary file path instead");
						}
					}
					else
					{
						// The returned path is then the temp path, even though no file was found
						// there.
						log.Warn("Unable to locate download file");
					}
					return new DownloadInfo(tempFileRenamedTargetPath, usedWholeFileDownloader );
				}
			}
			catch (Exception e)
			{
				// Failures here include the cancellation raised above, HTTP errors and IO errors.
				// Chunked failures raise the failure count before being rethrown.
				log.Debug(e);
				if (!usedWholeFileDownloader)
				{
					lock (syncPartialDownloadFailureCounter)
					{
						if (uriPartialDownloadFailureCounter.ContainsKey(requestUri))
						{
							uriPartialDownloadFailureCounter[requestUri]++;
							log.Debug(string.Format("Partial download for '{0}' has failed {1} times in a row",
								requestUri,
								uriPartialDownloadFailureCounter[requestUri]));
						}
						else
						{
							uriPartialDownloadFailureCounter[requestUri] = 1;
							log.Debug("Partial download for '" + requestUri + "' has failed");
						}
					}
				}
				throw;
			}
		}

		/// <summary>
		/// Returns a fresh GUID-named .tmp path in destinationDirectory. The caller name is used
		/// only for logging.
		/// </summary>
		private string GenerateNewFileName([System.Runtime.CompilerServices.CallerMemberName] string caller = "Unknown")
		{
			log.Debug("Generate a new file name for: " + caller);
			return pathWrapper.Combine(destinationDirectory, string.Format("{0}.tmp", Guid.NewGuid()));
		}

		/// <summary>
		/// Streams a single GET response into a new temp file; non-success statuses throw. If no
		/// writable file is found, TempPath is still set but nothing is written.
		/// </summary>
		private async Task<DownloadData> DownloadWholeFile(string url, CancellationToken cancelToken,
			IEnumerable<KeyValuePair<string, string>> headers)
		{
			log.Debug("Enter DownloadWholeFile");
			DownloadData data = new DownloadData();

			using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, url))
			{
				AppendHeaders(requestMessage, headers);
				using (var responseMessage = await client.SendAsync(requestMessage, cancelToken))
				{
					responseMessage.EnsureSuccessStatusCode();
					// A missing Content-Length gives 0.
					data.TotalBytes = responseMessage.Content.Headers.ContentLength.GetValueOrDefault();
					if (responseMessage.Content.Headers.ContentDisposition != null)
					{
						var fileName = responseMessage.Content.Headers.ContentDisposition.FileName;
						if (!string.IsNullOrEmpty(fileName))
						{
							data.SourceFilename = fileName.Replace("\"", string.Empty);
						}
					}

					if (responseMessage.Headers.ETag != null)
					{
						data.Etag = responseMessage.Headers.ETag.Tag;
					}

					data.TempPath = GenerateNewFileName("DownloadWholeFile");
					// Starts at try 0. On IOException, the retries inside FindAFileToWriteTo count
					// with the instance's chunkTries.
					var pair = FindAFileToWriteTo(data.TempPath, 0, "DownloadWholeFile");

					if (pair.Value != null)
					{
						using (var oStream = pair.Value.BaseStream)
						{
							// The writer may have landed on a different path after an open
							// failure, so the path it actually used is recorded.
							data.TempPath = pair.Key;
							await responseMessage.Content.CopyToAsync(oStream);
						}
					}
				}
			}
			return data;
		}

		/// <summary>
		/// Fetches one BufferSize range starting at BytesRead and appends it to the temp file,
		/// resuming from urlDownloadProgress or seeding it with the HEAD data. Returns the updated
		/// data, or null when the server ignores ranges, the etag changed, the file moved
		/// mid-download, or more bytes arrived than expected. In each null case the progress entry
		/// is removed, so the next attempt starts over.
		/// </summary>
		public async Task<DownloadData> DownloadChunk(string url, string actualUrl, byte[] buffer, CancellationToken cancelToken,
			IEnumerable<KeyValuePair<string, string>> headers, DownloadData fileHeaderInfo)
		{
			DownloadData data = null;
			lock (sync)
			{
				if (urlDownloadProgress.ContainsKey(url))
				{
					data = urlDownloadProgress[url];
				}
			}
			if (data != null && !fileWrapper.Exists(data.TempPath))
			{
				//User has deleted temp file; Reset to download again
				data.BytesRead = 0;
				// Zeroing BytesRead above matters: the stored object is normally the same instance
				// as fileHeaderInfo, which is re-registered below, so the range restarts at 0.
				data = null;
				lock (sync)
				{
					urlDownloadProgress.Remove(url);
				}
			}
			if (data == null)
			{
				// we use the data obtained with Head request
				data = fileHeaderInfo;
				lock (sync)
				{
					// Registers the HEAD data as this URL's progress record; later calls find it
					// and update it in place.
					urlDownloadProgress.Add(url, data);
				}
			}

			// Marks the URL busy, so DownloadFileWithInfo rejects a concurrent download of it.
			data.IsDownloading = true;
			using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, actualUrl))
			{
				requestMessage.Headers.ConnectionClose = false;
				AppendHeaders(requestMessage, headers);
				// Inclusive byte range. With 512000-byte chunks and 1024000 bytes already read,
				// this asks for bytes 1024000-1535999; a final chunk may return fewer bytes.
				var range = new RangeHeaderValue(data.BytesRead, data.BytesRead + BufferSize - 1);
				requestMessage.Headers.Range = range;
				try
				{
					using (var responseMessage = await client.SendAsync(requestMessage, cancelToken))
					{
						await responseMessage.EnsureSuccessStatusCodeAndReadBody();
						// Only 206 Partial Content is accepted. Any other success status means the
						// server did not honour the range, so the partial file is discarded.
						if (responseMessage.StatusCode != HttpStatusCode.PartialContent)
						{
							lock (sync)
							{
								if (fileWrapper.Exists(data.TempPath))
								{
									fileWrapper.Delete(data.TempPath);
								}
								urlDownloadProgress.Remove(url);
							}
							log.Warn("Server did not return partial content for '" + url + "', aborting download");
							return null;
						}
						// Compares the chunk's ETag with the one from HEAD. A change means the
						// remote file changed, so the earlier pieces cannot be combined with this
						// one.
						var newEtag = responseMessage.Headers.ETag.Tag;
						if (!newEtag.Equals(data.Etag))
						{
							lock (sync)
							{
								if (fileWrapper.Exists(data.TempPath))
								{
									fileWrapper.Delete(data.TempPath);
								}
								urlDownloadProgress.Remove(url);
							}
							log.Info("Server ETag for file '" + data.SourceFilename + "' changed from " + data.Etag + " to " + newEtag + ", aborting download");
							return null;
						}

						// The first chunk of a download gets a new temp path.
						if (string.IsNullOrEmpty(data.TempPath))
						{
							data.TempPath = GenerateNewFileName("DownloadChunk");
							log.Debug("Partial download started destination file:" + data.TempPath);
						}

						// chunkTries is passed so that repeated open failures across chunks share
						// one limit.
						KeyValuePair<string, IStreamWriter> output = FindAFileToWriteTo(data.TempPath, chunkTries,
							"DownloadChunk");

						// With no writable file, the URL is marked idle but kept in the map so a
						// later attempt can resume. The IOException then reaches
						// DownloadFileWithInfo.
						if (output.Value == null)
						{
							lock (sync)
							{
								if (urlDownloadProgress.ContainsKey(url))
								{
									urlDownloadProgress[url].IsDownloading = false;
								}
							}
							throw new IOException("Unable to find a file to write the download to, try again later");
						}

						log.Debug("Compare expected download target " + data.TempPath + " with assigned " + output.Key);
						// A different path is acceptable only before any bytes were written. After
						// that, the earlier bytes sit in another file, so the download restarts;
						// paths are compared ignoring case.
						if (string.Compare(data.TempPath, output.Key, StringComparison.InvariantCultureIgnoreCase) != 0 &&
						    data.BytesRead > 0)
						{
							log.Warn("Download file was locked during download, start over");
							lock (sync)
							{
								urlDownloadProgress.Remove(url);
							}
							return null;
						}
						data.TempPath = output.Key;

						using (output.Value)
						{
							using (var stream = await responseMessage.Content.ReadAsStreamAsync())
							{
								// A single Read call is made. Whatever it returns, possibly fewer
								// bytes than the buffer holds, is counted and appended.
								var count = stream.Read(buffer, 0, buffer.Length);
								data.BytesRead += count;
								// Seeking to the end ensures the bytes are appended after earlier
								// chunks.
								output.Value.BaseStream.Seek(0, SeekOrigin.End);
								output.Value.BaseStream.Write(buffer, 0, count);
							}
						}

					}
				}
				catch (Exception)
				{
					// On any failure the record stays in the map but is marked idle, which allows
					// a later resume.
					lock (sync)
					{
						if (urlDownloadProgress.ContainsKey(url))
						{
							urlDownloadProgress[url].IsDownloading = false;
						}
					}
					throw;
				}
			}
			// Re-adds the record if it was removed, for example by cancellation, while bytes
			// remain. It marks the record complete and drops it when BytesRead equals TotalBytes;
			// a 1200000-byte file with 512000-byte chunks finishes on the third chunk at the
			// earliest. The file is discarded when BytesRead overshoots.
			lock (sync)
			{
				if (!urlDownloadProgress.ContainsKey(url) && data.BytesRead < data.TotalBytes)
				{
					urlDownloadProgress.Add(url, data);
				}
				else if (urlDownloadProgress.ContainsKey(url) && data.BytesRead == data.TotalBytes)
				{
					data.IsDownloadComplete = true;
					urlDownloadProgress.Remove(url);
				}
				//More bytes were downloaded than expected; Something went awry, start over
				else if (urlDownloadProgress.ContainsKey(url) && data.BytesRead > data.TotalBytes)
				{
					log.Warn(string.Format(
						"Something went wrong during file download; bytes read: {0} exceeds the total number of bytes expected: {1}.",
						data.BytesRead, data.TotalBytes));
					if (fileWrapper.Exists(data.TempPath))
					{
						fileWrapper.Delete(data.TempPath);
					}
					lock (sync)
					{
						urlDownloadProgress.Remove(url);
					}
					// The overshoot counts as a try for later FindAFileToWriteTo calls in this
					// download.
					chunkTries++;
					return null;
				}
			}
			return data;
		}

		/// <summary>
		/// Opens a writer on filePath and returns it paired with that path; a blank path gets a
		/// generated name. On IOException it waits 250 ms, raises chunkTries and retries with a new
		/// GUID name. When the try number reaches MaxDownloadTries, or on any other exception, it
		/// returns two nulls, which callers treat as no file.
		/// </summary>
		internal KeyValuePair<string, IStreamWriter> FindAFileToWriteTo(string filePath, int tryNumber, [System.Runtime.CompilerServices.CallerMemberName] string callingMethod= "UNKNOWN")
		{
			log.Debug(string.Format("Entering FindAFileToWrite from {0} with filePath: {1} and tryNumber: {2}",callingMethod, filePath, tryNumber));
			if (string.IsNullOrWhiteSpace(filePath))
			{
				return FindAFileToWriteTo(GenerateNewFileName("FindAFileToWriteTo"), tryNumber, "FindAFileToWriteTo");
			}
			if (tryNumber >= MaxDownloadTries)
			{
				log.Warn("Maximum tries to find a download stream reached");
			}
			else
			{
				try
				{
					return new KeyValuePair<string, IStreamWriter>(filePath,
						streamWriterFactory.CreateInstance(filePath, true));
				}
				catch (IOException ioe)
				{
					log.Debug("Unable to open " + filePath + " for write, will attempt to write to another location", ioe);
					Thread.Sleep(250);
					var newFileName = GenerateNewFileName("FindAFileToWriteTo");
					chunkTries ++;
					// The retry number comes from chunkTries, not tryNumber + 1, so the count
					// carries across calls within one download.
					return FindAFileToWriteTo(newFileName, chunkTries, "FindAFileToWriteTo");
				}
				catch (Exception ex1)
				{
					log.Error("An unexpected exception happened while trying to open download stream", ex1);
				}
			}

			return new KeyValuePair<string, IStreamWriter>(null, null);
		}

		/// <summary>
		/// Sends HEAD and builds DownloadData from its ETag, its Content-Length (0 when absent) and
		/// a filename. The filename is the Content-Disposition name without quotes, or else the
		/// last segment of the request path. ActualUri is read from the request message after
		/// sending and falls back to the given URL.
		/// </summary>
		private async Task<DownloadData> CallHead(string url, IEnumerable<KeyValuePair<string, string>> headers)
		{
			using (var head = new HttpRequestMessage(HttpMethod.Head, url))
			{
				head.Headers.ConnectionClose = false;
				AppendHeaders(head, headers);

				using (var headResponse = await client.SendAsync(head))
				{
					await headResponse.EnsureSuccessStatusCodeAndReadBody();
					var etag = headResponse.Headers.ETag.Tag;
					var totalBytes = headResponse.Content.Headers.ContentLength.GetValueOrDefault();
					var sourceFileName = headResponse.Content.Headers.ContentDisposition?.FileName?.Replace("\"",
						                     string.Empty) ?? Path.GetFileName(head.RequestUri.LocalPath);
					var actualUri = head.RequestUri?.ToString();
					if (string.IsNullOrEmpty(actualUri))
					{
						actualUri = url;
					}
					return new DownloadData
					{
						Etag = etag, 
						TotalBytes = totalBytes, 
						SourceFilename = sourceFileName,
						RequestUri = url,
						ActualUri = actualUri
					};
				}
			}
		}

		/// <summary>
		/// Adds each caller-supplied header to the request; null adds nothing.
		/// </summary>
		private void AppendHeaders(HttpRequestMessage message, IEnumerable<KeyValuePair<string, string>> headers)
		{
			if (headers != null)
			{
				foreach (var header in headers)
				{
					message.Headers.Add(header.Key, header.Value);
				}
			}
		}

		/// <summary>
		/// Cleanup stale downloads
		/// </summary>
		public static void GlobalCleanup()
		{
			try
			{
				// Deletes each tracked temp file under the progress lock, logging any that cannot
				// be deleted, then empties the map so nothing resumes. Being static, it uses
				// System.IO.File rather than the injected wrapper. Failure counts are left
				// untouched.
				lock (sync)
				{
					if (urlDownloadProgress != null && urlDownloadProgress.Any())
					{
						foreach (var val in urlDownloadProgress.Values)
						{
							if (!string.IsNullOrEmpty(val.TempPath))
							{
								if (System.IO.File.Exists(val.TempPath))
								{
									try
									{
										System.IO.File.Delete(val.TempPath);
									}
									catch (Exception inner)
									{
										log.Warn("Could not cleanup partial download " + val.TempPath, inner);
									}
								}
							}
						}
					}
					urlDownloadProgress?.Clear();
				}
			}
			catch (Exception e)
			{
				log.Warn("Could not cleanup temp files", e);
			}
		}

		/// <summary>
		/// Get the current failure count for the partial downloader for the specific URI. After reaching MaxPartialDownloadTries failures,
		/// the partial download will be abandoned and a fallback mechanism will be used.
		/// </summary>
		/// <param name="requestUri">The URI to check for.</param>
		/// <returns>The number of failures the partial downloader has experience for the specific URI.</returns>
		internal static int GetPartialDownloadFailureCounter(string requestUri)
		{
			lock (syncPartialDownloadFailureCounter)
			{
				if (uriPartialDownloadFailureCounter.ContainsKey(requestUri))
				{
					return uriPartialDownloadFailureCounter[requestUri];
				}
				// URLs with no recorded failures, including ones reset by a partial success,
				// report 0.
				return 0;
			}
		}
	}
}
