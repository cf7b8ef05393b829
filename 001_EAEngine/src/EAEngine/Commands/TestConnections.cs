/*
 * Runs a connectivity check against a fixed set of HTTP endpoints and reports each outcome as
 * JSON. Execute reads an optional include_bg flag from the command data, PopulateUrls fills
 * _urisToTest, and TestAll starts every test at once and reports results as they finish. Reports
 * go through OnTestConnectionsData and OnTestConnectionsStatus. These invoke the caller's
 * callbacks when given, and post to the engine when the instance was built from a CommandContext.
 * Any exception along the way, including one raised by a single test, ends the run with an error
 * completion.
 */
using EACommon.Utils;
using BribeTro;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace EAEngine.Commands
{
    using global::EAEngine.Http;

    public class TestConnections : IEAEngineCommand
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger("TestConnections");
        private static readonly log4net.ILog _lockedLog = log4net.LogManager.GetLogger("TestConnections");
        /// <summary>
        /// Held for the whole of TestAll, so two runs on the same instance cannot interleave their
        /// reports.
        /// </summary>
        private readonly object _testConnectionsLock = new object();
        private readonly CommandContext _command;
        private readonly IEAEngineInternal _engine;
        private readonly IEAWebClientFactory _webClientFactory;
        private readonly CancellationToken _cancelToken;
        private readonly Action<string> _onTestConnectionsData;
        private readonly Action<string> _onTestConnectionsStatus;

        /// <summary>
        /// Per-request timeout in seconds for each HttpClient; it stays 30 unless the callback
        /// constructor receives a value.
        /// </summary>
        private int _timeout = 30;

        /// <summary>
        /// Filled by PopulateUrls and read by TestAll, which reports the addresses in this list's
        /// order before testing them.
        /// </summary>
        internal readonly IList<ITestAUri> _urisToTest = new List<ITestAUri>();

        public string Description { get; } = "testing connections";

        /// <summary>
        /// Command-driven form: no callbacks are set, so reports reach only the engine through
        /// PostResultsToNebulaAsync, and the timeout keeps its default.
        /// </summary>
        internal TestConnections(IEAEngineInternal engine, IEAWebClientFactory webClientFactory, CommandContext command, CancellationToken cancelToken)
        {
            _command = command;
            _engine = engine;
            _webClientFactory = webClientFactory;
            _cancelToken = cancelToken;
        }

        /// <summary>
        /// Callback-driven form: with _command null, Execute never reads include_bg and reports go
        /// only to the two callbacks. A null timeout keeps the 30-second default; a value of 10
        /// makes each request give up after ten seconds.
        /// </summary>
        internal TestConnections(IEAEngineInternal engine, IEAWebClientFactory webClientFactory, Action<string> onTestConnectionsData, Action<string> onTestConnectionsStatus, int? timeout, CancellationToken cancelToken)
        {
            _command = null;
            _engine = engine;
            _webClientFactory = webClientFactory;
            _onTestConnectionsData = onTestConnectionsData;
            _onTestConnectionsStatus = onTestConnectionsStatus;

            if (timeout.HasValue)
            {
                _timeout = timeout.Value;
            }

            _cancelToken = cancelToken;
        }

        public CommandCompletion Execute()
        {
            try
            {
                var include_bg = false;
                // Without command data the optional endpoints are left out. The dynamic lookup
                // yields null when include_bg is absent from the JSON, so the ?? falls back to
                // false.
                if (_command?.Data != null)
                {
                    dynamic ourCommand = JsonConvert.DeserializeObject(_command.Data);
                    include_bg = ourCommand.include_bg ?? false;
                }
                PopulateUrls(include_bg);
                TestAll();

                return CommandCompletion.Success();
            }
            catch (Exception e)
            {
                // Reached for failures in URI building, JSON parsing and any test that faulted,
                // since TestAll reads each finished task's Result.
                _log.Error("An error occurred while testing connections", e);
                return CommandCompletion.Errors($"Connection test failed due to error: {e.Message}.");
            }
        }

        private void PopulateUrls(bool include_bg)
        {
            _urisToTest.Add(new TestUri(new Uri(GetNebulaUri(),"health").ToString()));
            _urisToTest.Add(new TestUri("https://sirius.vendor.example/"));
            _urisToTest.Add(new TestUri("https://ark.vendor.example/health"));
            _urisToTest.Add(new TestUri("https://telemetry.vendor.example/actuator/health"));
            _urisToTest.Add(new TestUri("https://ark.vendor.example"));
            // Where an HttpStatusCode is passed, it is handed to TestUri with the address; entries
            // without one rely on TestUri's own default.
            _urisToTest.Add(new TestUri("https://blitz.platform.example", HttpStatusCode.Unauthorized));
            _urisToTest.Add(new TestUri("https://cdn.vendor.example", HttpStatusCode.Forbidden));
            _urisToTest.Add(new TestUri("https://detect-remediate.cloud.example/v2/endpoint/events", TestMethod.Head, false, HttpStatusCode.Unauthorized));
            _urisToTest.Add(new TestUri("https://hubble.platform.example", HttpStatusCode.Forbidden));
            _urisToTest.Add(new TestUri("https://socket.cloud.example/healthcheck"));
            _urisToTest.Add(new TestUri("https://storage.gra.cloud.ovh.net", TestMethod.Get, true, HttpStatusCode.Forbidden));
            _urisToTest.Add(new TestUri("https://meps.services.example", HttpStatusCode.Forbidden));
            // These three further endpoints are tested only when the command data sets include_bg.
            if (include_bg)
            {
                _urisToTest.Add(new TestUri("https://bg.platform.example/reputation", HttpStatusCode.Unauthorized));
                _urisToTest.Add(new TestUri("https://203.0.113.10", TestMethod.Get, false, HttpStatusCode.Unauthorized));
                _urisToTest.Add(new TestUri("https://203.0.113.11", TestMethod.Get, false, HttpStatusCode.Unauthorized));
            }
        }

        private void TestAll()
        {
            lock (_testConnectionsLock)
            {
                // The full address list is reported first, as {"Urls":[...]}, before any
                // individual result.
                OnTestConnectionsData(JsonConvert.SerializeObject(new
                {
                    Urls = _urisToTest.Select(s => s.UriToTest).ToArray()
                }));

                var tasks = new List<Task<ITestUriResult>>();

                foreach (var uri in this._urisToTest)
                {
                    // Each test gets its own source linked to _cancelToken, so cancelling that
                    // token cancels every request.
                    var linkedCancelTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_cancelToken);

                    // Passing false keeps the factory's shared handler alive when a client is
                    // disposed; every client shares that handler but carries its own timeout.
                    var httpClient = new HttpClient(_webClientFactory.GetBaseHandler(), false)
                    {
                        Timeout = TimeSpan.FromSeconds(_timeout)
                    };

                    // The test is started without waiting, so all requests run concurrently.
                    tasks.Add(uri.Test(httpClient, linkedCancelTokenSource.Token, true));
                }

                while (tasks.Count > 0)
                {
                    // Blocks until any remaining test finishes, so statuses come out in completion
                    // order, not list order. Reading Result on a faulted task throws, which ends
                    // the loop and lands in Execute's catch.
                    var completeTask = Task.WhenAny(tasks).Result;

                    OnTestConnectionsStatus(JsonConvert.SerializeObject(completeTask.Result));
                    _lockedLog.Info($"Test complete Result - {completeTask.Result}");

                    // Removing the finished task lets the next WhenAny wait on the rest; the loop
                    // ends once every task has been reported.
                    tasks.Remove(completeTask);
                }
            }
            _log.Info("Test connections run complete");
        }

        private Uri GetNebulaUri()
        {
            // An unset or blank NebulaUri setting falls back to the built-in address. A malformed
            // value makes the Uri constructor throw, which Execute turns into an error completion.
            var nebulaAddress = AppSettingsConfiguration.Instance.Get("NebulaUri");
            if (string.IsNullOrWhiteSpace(nebulaAddress))
            {
                nebulaAddress = "https://machines.vendor.example";
            }
            _log.Info($"Will use {nebulaAddress} as the Nebula address.");

            return new Uri(nebulaAddress);
        }

        private string GetEagleUri()
        {
            string uriFound = null;
            try
            {
                var policy = _engine.LoadEAPolicy();

                var package = policy.packages.FirstOrDefault(w =>
                    string.Compare(w.ProductName, "Endpoint Detection and Response",
                        StringComparison.InvariantCultureIgnoreCase) == 0);
                if (package != null)
                {
                    dynamic settings = JsonConvert.DeserializeObject(package.Policy);
                    uriFound = settings.flight_recorder?.eagle_url.ToString();
                }
            }
            catch (Exception e)
            {
                _log.Warn("Unable to locate Eagle URL in policy", e);
            }

            return uriFound;
        }

        private void OnTestConnectionsData(string data)
        {
            // The callback, when given, runs first; posting to the engine happens only in the
            // command-driven form.
            _onTestConnectionsData?.Invoke(data);
            if (_command != null)
            {
                const ExtendedResultTypes resultType = ExtendedResultTypes.ConnectionData;
                _engine.PostResultsToNebulaAsync(_command, resultType.ToResultType(), data);
            }
        }

        private void OnTestConnectionsStatus(string data)
        {
            // Called once per finished test, with that test's serialized result.
            _onTestConnectionsStatus?.Invoke(data);
            if (_command != null)
            {
                const ExtendedResultTypes resultType = ExtendedResultTypes.ConnectionStatus;
                _engine.PostResultsToNebulaAsync(_command, resultType.ToResultType(), data);
            }
        }
    }
}
