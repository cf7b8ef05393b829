/*
 * Runs a diagnostics collection request. Execute fills in defaults for the settings carried in the
 * command data. CollectDiagnosticLogs then calls the engine's diagnostics collector under a
 * process-wide lock and checks that the package file exists. If asked, it uploads the package
 * through SendDiagnostics, and it posts the package path with PostResultsToNebulaAsync. Progress
 * from the collector and the upload step is posted as DiagStatus results through
 * OnDiagCollectionStatus. A failure in collection or upload becomes an error completion carrying
 * the exception message. On success, the command data is rewritten to hold the final settings.
 */
using EAEngine.Http;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SystemInterface.IO;
using BribeTro;

namespace EAEngine.Commands
{
    public class DiagCommand : IEAEngineCommand
    {
        public string Description { get; } = "collecting diagnostics";
        private static readonly ILog log = LogManager.GetLogger("DiagCommand");

        private readonly CommandContext command;
        private readonly IEAEngineInternal engine;
        private readonly IEAWebClientFactory webClientFactory;
        private readonly IFile fileWrap;
        private readonly CancellationToken cancelToken;
        /// <summary>
        /// Static, so collections from every DiagCommand instance run one at a time, not only those
        /// from the same command.
        /// </summary>
        private static object _diagnosticslock = new object();

        /// <summary>
        /// Fetched with the authenticated client. Its JSON reply must carry a "url" field naming
        /// where the package is PUT.
        /// </summary>
        public const string GET_UPLOAD_URL = "/api/v1/machine/diagnostics_url";

        internal DiagCommand(IEAEngineInternal engine, IEAWebClientFactory webClientFactory, IFile fileWrap,
            CommandContext command, CancellationToken cancelToken)
        {
            this.command = command;
            this.engine = engine;
            this.webClientFactory = webClientFactory;
            this.cancelToken = cancelToken;
            this.fileWrap = fileWrap;
        }

        public CommandCompletion Execute()
        {
            engine.NebulaEvent("event.command.start", command);
            //default settings are only used when this call does not pass
            //a data object
            DiagSettings settings = null;
            // With data, every setting comes from the JSON, so IsUpload is false unless
            // "is_upload" is given. Without data, only IsUpload is set and the rest fall to the
            // defaults below. Deserialization sits outside the try, so malformed data escapes
            // Execute rather than becoming an error completion.
            if (!string.IsNullOrEmpty(command.Data))
            {
                settings = JsonConvert.DeserializeObject<DiagSettings>(command.Data);
            }
            else
            {
                settings = new DiagSettings { IsUpload = true };
            }

            if (string.IsNullOrEmpty(settings.DestinationDirectory))
            {
                //fill in default destination directory
                settings.DestinationDirectory = System.IO.Path.Combine(engine.DataFolder, "Cache");
            }

            if (string.IsNullOrEmpty(settings.Filename))
            {
                //fill in default filename where it has the format of
                //EA_MachineName_Diag_DateTime.zip
                string machineName = engine.MachineName;
                string dateString = System.DateTime.Now.ToString("yyyy'_'MM'_'dd'-'HH'_'mm'_'ss");
                // Only a "lite" type, in any letter case, adds the "L" marker. For machine PC1
                // this gives EA_PC1_DiagL_ followed by the local time as yyyy_MM_dd-HH_mm_ss and
                // then .zip. Any other type gives EA_PC1_Diag_ with the same tail.
                string diagType = settings.DiagType.Equals("lite", StringComparison.OrdinalIgnoreCase) ? "L" : "";
                string defaultFilename = "EA_" + machineName + "_Diag" + diagType + "_" + dateString + ".zip";

                settings.Filename = defaultFilename;
            }

            try
            {
                // Filename is replaced by the full path the collector returned, and that path is
                // what gets serialized back into command.Data.
                settings.Filename = CollectDiagnosticLogs(settings);
                command.Data = JsonConvert.SerializeObject(settings);

                return CommandCompletion.Success();
            }
            catch (System.Exception ex)
            {
                return CommandCompletion.Errors(new String[] { "Unable to collect diagnostics due to error: " + ex.Message + "." });
            }
        }

        private string CollectDiagnosticLogs(DiagSettings settings)
        {
            bool collectError = false;
            var exMessage =string.Empty;
            var diagReturn = string.Empty;

            // Errors are caught inside the lock and rethrown only after it is released, so a
            // failure never leaves the lock held. The rethrown exception keeps only the original
            // message.
            lock (_diagnosticslock)
            {
                log.Info("Collecting Diagnostic logs.");

                try
                {
                    var task = engine.GetDiagnosticsCollector().Collect(settings.DestinationDirectory, settings.Filename, settings.UserTemp, settings.DiagType, OnDiagCollectionStatus);

                    task.Wait();
                    diagReturn = task.Result;
                    log.Info("\r\n\r\nPackage saved to: " + diagReturn);

                    if (!fileWrap.Exists(diagReturn))
                    {
                        throw new System.IO.FileNotFoundException(diagReturn);
                    }

                    //only upload if the IsUpload flag is true
                    if (settings.IsUpload)
                    {
                        // The file is deleted after the upload attempt unless ShowInFolder asked
                        // to keep it.
                        SendDiagnostics(diagReturn, settings.Filename, !settings.ShowInFolder).Wait();
                    }

                    engine.PostResultsToNebulaAsync(command, ExtendedResultTypes.DiagResult.ToResultType(), JsonConvert.SerializeObject(new { filename = task.Result }));
                }
                catch (System.Exception e)
                {
                    collectError = true;
                    exMessage = e.Message;
                    log.Error("Error collecting diagnostics.", e);
                }
            }

            if (collectError)
              throw new Exception(exMessage);

            return diagReturn;
        }

        /// <summary>
        /// Passed to the collector as its progress callback and also called directly before
        /// uploading. Each status string is posted as a DiagStatus result without waiting on the
        /// post.
        /// </summary>
        private void OnDiagCollectionStatus(string status)
        {
            engine.PostResultsToNebulaAsync(command, ExtendedResultTypes.DiagStatus.ToResultType(), JsonConvert.SerializeObject(new { status = status }));
        }

        /// <summary>
        /// Request the diagnostics upload url from the management server, and perform the upload.
        /// Delete the file afterwards when requested.
        /// </summary>
        private async Task SendDiagnostics(String diagPath, String filename, bool delete)
        {
            try
            {
                log.Info("Collecting diags for Nebula. " + diagPath);

                var client = webClientFactory.GetAuthenticatedClient();
                string diagUploadCreateJson = await client.Get(GET_UPLOAD_URL, cancelToken);
                dynamic createDiagResponse = JsonConvert.DeserializeObject(diagUploadCreateJson);
                string uploadUrl = createDiagResponse.url;
                log.Info("Uploading diagnostics to " + uploadUrl);
                this.OnDiagCollectionStatus("Uploading to Draberia");
                //Cannot use an auth client because it will dispose the client
                //after each http call.
                using (var httpClient = new HttpClient(webClientFactory.GetBaseHandler(), false))
                {
                    httpClient.Timeout = TimeSpan.FromMinutes(15);
                    var stream = fileWrap.OpenRead(diagPath);
                    using (var content = new StreamContent(stream.StreamInstance))
                    {
                        content.Headers.Add("Content-Type", "application/zip");
                        content.Headers.Add("Content-Disposition", "form-data; name=\"DiagnosticsFile\"; filename=\"" + filename + "\"");

                        var result = await httpClient.PutAsync(uploadUrl, content);

                        result.EnsureSuccessStatusCode();
                        log.Info("Successfully send diag.");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Info("Error sending diagnostics,", ex);
                throw;
            }
            finally
            {
                // Deletion runs whether or not the upload succeeded. A failed delete is only
                // logged, so it never hides the upload outcome.
                try
                {
                    if (delete && fileWrap.Exists(diagPath))
                    {
                        fileWrap.Delete(diagPath);
                    }
                }
                catch (Exception ex)
                {
                    log.Info("Could not delete diagnostic log after upload", ex);
                }
            }
        }
    }

    /// <summary>
    /// Command data for DiagCommand, mapped from snake_case JSON keys. DestinationDirectory,
    /// Filename and UserTemp come from the inherited DiagData, and DiagType is "lite" when the key
    /// is absent.
    /// </summary>
    public class DiagSettings : DiagData
    {
        [JsonProperty(PropertyName = "is_upload")]
        public bool IsUpload { get; set; }

        [JsonProperty(PropertyName = "show_in_folder")]
        public bool ShowInFolder { get; set; }

        [JsonProperty(PropertyName = "diag_type")]
        public string DiagType { get; set; } = "lite";
    }

}
