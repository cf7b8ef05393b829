using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EACommon.Utils;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NUnit.Framework;
using StandIns;

namespace AlphaTests.Updates
{
    /// <summary>
    /// The service (mono-service IxleRel.exe) run from a folder against the stand-in server, with the lock file
    /// of the host's own service control, so the service's restarts find it. Disposing stops the service and
    /// the server and puts the account settings back.
    /// </summary>
    internal sealed class AgentRun : IDisposable
    {
        private static readonly string[] Keys = { AppSettingsConfiguration.NebulaUri, AppSettingsConfiguration.SiriusUri, AppSettingsConfiguration.AccountToken };
        private readonly System.Collections.Generic.Dictionary<string, string> _previous;
        private readonly StandInServer _server;
        private readonly int _port;

        public static string Repository
        {
            get
            {
                var repo = new DirectoryInfo(TestContext.CurrentContext.TestDirectory);
                while (!File.Exists(Path.Combine(repo.FullName, "Security.sln")))
                {
                    repo = repo.Parent;
                }
                return repo.FullName;
            }
        }

        public static string LockFile => Path.Combine(Path.GetTempPath(), "IxleRel.exe.lock");

        /// <summary>
        /// The stand-in data folder: the stand-in's standin.json, changed by the given edit.
        /// </summary>
        public static string StandInData(Action<JObject> edit)
        {
            var data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var standin = JObject.Parse(File.ReadAllText(Path.Combine(Repository, "stubs", "StandInServer", "StandInData", "standin.json")));
            edit?.Invoke(standin);
            File.WriteAllText(Path.Combine(data, "standin.json"), standin.ToString());
            return data;
        }

        public AgentRun(string root, string standInData)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var settings = AppSettingsConfiguration.Instance;
            _previous = Keys.ToDictionary(k => k, k => settings.Get(k));
            _server = new StandInServer(_port, standInData);
            _server.Start();
            settings.Set(AppSettingsConfiguration.NebulaUri, $"http://127.0.0.1:{_port}");
            settings.Set(AppSettingsConfiguration.SiriusUri, $"http://127.0.0.1:{_port}");
            settings.Set(AppSettingsConfiguration.AccountToken, "alpha-tests-account");
            FlushSettings();
            var start = new ProcessStartInfo("mono-service", $"-l:{LockFile} -d:{root} {Path.Combine(root, "IxleRel.exe")}") { UseShellExecute = false };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process.Start(start);
        }

        /// <summary>
        /// Waits until the engine told the server that often that it applied its policy.
        /// </summary>
        public void WaitForPolicyApplied(int times)
        {
            Assert.IsTrue(SpinWait.SpinUntil(() =>
            {
                Thread.Sleep(500);
                var record = JObject.Parse(new WebClient().DownloadString($"http://127.0.0.1:{_port}/stand-in/record"));
                return record["posts"].Count(p => (string)(p["body"] as JObject)?["event_name"] == "event.policy.applied") >= times;
            }, TimeSpan.FromSeconds(120)));
        }

        public void Dispose()
        {
            if (File.Exists(LockFile))
            {
                Process.Start("kill", $"-TERM {File.ReadAllText(LockFile).Trim()}").WaitForExit();
                if (!SpinWait.SpinUntil(() => !File.Exists(LockFile), TimeSpan.FromSeconds(60)))
                {
                    // A service stopped while it starts leaves its lock file behind.
                    Process.Start("kill", $"-KILL {File.ReadAllText(LockFile).Trim()}").WaitForExit();
                    File.Delete(LockFile);
                }
            }
            _server.Dispose();
            var settings = AppSettingsConfiguration.Instance;
            foreach (var key in Keys)
            {
                settings.Set(key, _previous[key] ?? string.Empty);
            }
            FlushSettings();
        }

        // Mono writes registry changes to disk later; the service must read them now.
        private static void FlushSettings()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Draberia\EPA", true))
            {
                key?.Flush();
            }
        }
    }
}
