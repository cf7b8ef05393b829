using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using AlphaTests.Engine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NUnit.Framework;

namespace AlphaTests.Updates
{
    /// <summary>
    /// The agent asks for service restarts (command.settings.updateappsettings); the service restarts itself until
    /// the restart limit, then the engine asks for a reboot: with a policy that lets users postpone it, a pipe client
    /// subscribed to event.command.results gets the reboot prompt.
    /// </summary>
    [TestFixture]
    public class RestartPastTheLimitTest
    {
        private const string RestartRequest = "{\"action\":\"delete\",\"settings\":{\"Proxy.Server\":\"\"}}";

        [Test]
        public void RestartsPastTheLimitPromptForAReboot()
        {
            var data = AgentRun.StandInData(standin =>
            {
                foreach (JObject package in standin["policy"]["contents"]["packages"])
                {
                    package["policy"]["default_scan_settings"] = new JObject { ["no_reboot"] = false, ["allow_postpone_reboot"] = true };
                }
                // A new etag, so the engine takes this policy instead of the one it keeps.
                standin["policy"]["etag"] = "standin-policy:reboot-prompt";
            });
            try
            {
                string prompt = null;
                using (new AgentRun(Path.Combine(AgentRun.Repository, "out"), data))
                {
                    // The count of earlier restarts is kept in the engine's settings (Engine/EngineRulesTest holds the
                    // counting rule): a few restarts come before the prompt.
                    for (var restarts = 0; restarts < 6 && prompt == null; restarts++)
                    {
                        var service = WaitForService(AgentRun.LockFile);
                        prompt = RequestARestart(TimeSpan.FromSeconds(20));
                        TestContext.Progress.WriteLine($"restart request {restarts + 1}: {(prompt == null ? "restart" : "reboot prompt")}");
                        if (prompt == null)
                        {
                            Assert.IsTrue(SpinWait.SpinUntil(() => File.Exists(AgentRun.LockFile) && File.ReadAllText(AgentRun.LockFile).Trim() != service, TimeSpan.FromSeconds(60)), "the service restarts");
                        }
                    }
                }

                Assert.IsNotNull(prompt);
                var reboot = JObject.Parse(prompt)["data"];
                Assert.AreEqual(true, (bool)reboot["allow_postpone_reboot"]);
                Assert.AreEqual("Endpoint Agent", (string)reboot["product"]);
            }
            finally
            {
                Directory.Delete(data, true);
            }
        }

        private static string WaitForService(string lockFile)
        {
            Assert.IsTrue(SpinWait.SpinUntil(() => File.Exists(lockFile), TimeSpan.FromSeconds(60)));
            var service = File.ReadAllText(lockFile).Trim();
            EngineStartTest.AskOverThePipe("command.engine.versions", TimeSpan.FromSeconds(90));
            return service;
        }

        /// <summary>
        /// As the tray does: subscribes to event.command.results, asks for a restart and returns the reboot prompt
        /// that comes (a RebootPostponeCommand payload), or null when the service goes or nothing comes in time.
        /// </summary>
        private static string RequestARestart(TimeSpan timeout)
        {
            // The engine pairs a client's two pipes in the order they connect: a client that connects while the
            // last one's pipes are still being closed is dropped, and connects again.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    Thread.Sleep(1000);
                    return RequestARestartOnce(timeout);
                }
                catch (IOException) when (attempt < 5)
                {
                }
            }
        }

        private static string RequestARestartOnce(TimeSpan timeout)
        {
            using (var fromEngine = new NamedPipeClientStream(".", "MBEA2_R", PipeDirection.In))
            {
                fromEngine.Connect(5000);
                using (var toEngine = new NamedPipeClientStream(".", "MBEA2_W", PipeDirection.Out))
                {
                    toEngine.Connect(5000);
                    var subscription = JsonConvert.SerializeObject(new { subscriptions = new[] { "event.command.results" } });
                    var restart = JsonConvert.SerializeObject(new { uuid = Guid.NewGuid().ToString(), command = "command.settings.updateappsettings", data = RestartRequest });
                    foreach (var envelope in new[] { new { type_name = "BribeTro.Payloads.SubscriptionPayload", message = subscription }, new { type_name = "BribeTro.CommandContext", message = restart } })
                    {
                        // One message a read: the engine takes each line on its own.
                        var line = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(envelope) + "\n");
                        toEngine.Write(line, 0, line.Length);
                        toEngine.Flush();
                        Thread.Sleep(500);
                    }
                    var reader = new StreamReader(fromEngine);
                    var until = DateTime.UtcNow + timeout;
                    while (DateTime.UtcNow < until)
                    {
                        var read = reader.ReadLineAsync();
                        if (!read.Wait(until - DateTime.UtcNow) || read.Result == null)
                        {
                            return null;
                        }
                        // Events come as Envelopes named after their payload type, the payload in the message.
                        var envelope = JObject.Parse(read.Result);
                        if ((string)envelope["type_name"] == "BribeTro.RebootPostponeCommand")
                        {
                            return (string)envelope["message"];
                        }
                    }
                    return null;
                }
            }
        }
    }
}
