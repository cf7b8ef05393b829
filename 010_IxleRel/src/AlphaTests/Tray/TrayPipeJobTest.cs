/*
 * Plays the engine's side of the two named pipes: the test creates the server ends, lets the
 * tray's connector connect to them as a client, and reads and writes envelope lines on them
 * directly. Lines the connector reads from the engine pipe come through its EngineMessageReceived
 * event into a blocking queue, and the test hands each one to the tray's handler itself, so the
 * tray's state can be checked after each event. The first line the tray writes must be its
 * subscription, and the scan command follows it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using BribeTro;
using BribeTro.Payloads;
using EACommon.Pipes;
using EAEngine.Pipes;
using EATray;
using EATray.Enums;
using Newtonsoft.Json;
using NUnit.Framework;

namespace AlphaTests.Tray
{
    /// <summary>
    /// The user threat scan over the pipes: the tray connects to the engine's two pipes, subscribes,
    /// sends the scan command, and the engine's progress events drive the progress dialog to its
    /// result screen.
    /// </summary>
    [TestFixture, NonParallelizable]
    public class TrayPipeJobTest
    {
        /// <summary>
        /// One SID goes on the scan command, on every progress payload and to StartThreatScan, so
        /// all of them name the same user.
        /// </summary>
        private const string Sid = "S-1-5-21-100-200-300-1001";

        /// <summary>
        /// WaitForConnection and ReadLine block with no time limit; this timeout ends the test
        /// after 60 seconds if the connector never connects or never writes.
        /// </summary>
        [Test, Timeout(60000)]
        public void ScanCommandGoesToTheEngineAndItsProgressEventsReachTheResultScreen()
        {
            var parser = new EnvelopeParser();
            var received = new BlockingCollection<string>();
            // The server ends exist before StartConnector so the connector's clients find pipes to
            // connect to; the engine's out pipe carries the connector's ReadPipeName, because what
            // the engine writes is what the tray reads.
            using (var engineWrites = new NamedPipeServerStream(EnginePipeClient.ReadPipeName, PipeDirection.Out))
            using (var engineReads = new NamedPipeServerStream(EnginePipeClient.WritePipeName, PipeDirection.In))
            using (var host = new TrayHost())
            {
                // Attached before the connector starts so no line is missed; the line is only
                // queued here, and the test passes it to the tray at the handler call in the loop.
                TrayPipeConnector.Instance.EngineMessageReceived += (s, line) => received.Add(line);
                TrayPipeConnector.StartConnector();
                engineWrites.WaitForConnection();
                engineReads.WaitForConnection();
                var fromTray = new StreamReader(engineReads);
                // AutoFlush sends each WriteLine at once; left buffered, an event line would not
                // reach the connector and TryTake would time out.
                var toTray = new StreamWriter(engineWrites) { AutoFlush = true };
                try
                {
                    // The subscription must list both the progress and the results events, or the
                    // engine would send the tray neither.
                    var subscription = parser.GetEnvelope(fromTray.ReadLine());
                    Assert.That(subscription.TypeName, Is.EqualTo(typeof(SubscriptionPayload).FullName));
                    Assert.That(JsonConvert.DeserializeObject<SubscriptionPayload>(subscription.Message).Subscriptions,
                        Does.Contain("event.scan.progress_update").And.Contain("event.command.results"));

                    var scan = new CommandContext { Command = "command.threat.scan", InitiatingUserSID = Sid, UserJobId = Guid.NewGuid().ToString() };
                    Assert.That(TrayPipeConnector.Instance.Send(scan), Is.True);
                    var sent = parser.GetEnvelope(fromTray.ReadLine());
                    Assert.That(sent.TypeName, Does.Contain(nameof(CommandContext)));
                    Assert.That(JsonConvert.DeserializeObject<CommandContext>(sent.Message).UserJobId, Is.EqualTo(scan.UserJobId));

                    // The scan is started on the tray's view model before any progress event is
                    // handed to it, so the events below update this scan.
                    host.Tray.StartThreatScan(Sid);
                    foreach (var progress in new[]
                    {
                        new ScanProgressPayload { InitiatingUserSID = Sid, InitiatingCommand = scan, Status = ScanStatus.InProgress, Phase = ScanPhaseEnum.ScanMemory, StartTime = DateTime.Now.ToString("o") },
                        new ScanProgressPayload { InitiatingUserSID = Sid, Status = ScanStatus.InProgress, Phase = ScanPhaseEnum.ScanFileSystem, ItemsScanned = 1200, NumberThreatsFound = 2 },
                        new ScanProgressPayload { InitiatingUserSID = Sid, Status = ScanStatus.ThreatDetected, Phase = ScanPhaseEnum.Complete, NumberThreatsFound = 2, RebootRequired = true },
                    })
                    {
                        // Event wraps the payload in an envelope named after ScanProgressPayload,
                        // the form the connector reads; only the first payload carries the
                        // initiating command.
                        toTray.WriteLine(TrayHost.Event(typeof(ScanProgressPayload).FullName, progress));
                        // Each event gets up to 10 seconds to pass through the pipe and the
                        // connector.
                        Assert.That(received.TryTake(out var line, 10000), Is.True, "no engine event reached the tray");
                        host.Tray.EngineMessageReceivedHandler(line, parser);
                        // Checked mid-scan on the second event only: its 1200 items must show
                        // while the status is still InProgress.
                        if (progress.Phase == ScanPhaseEnum.ScanFileSystem)
                        {
                            Assert.That(host.Tray.Status, Is.EqualTo(ScanStatus.InProgress));
                            Assert.That(host.Tray.NumberOfItemsScanned, Is.EqualTo(1200));
                        }
                    }

                    // After the last event (ThreatDetected, Complete, 2 threats, reboot required)
                    // the dialog must be on its result screen.
                    Assert.That(host.Tray.Status, Is.EqualTo(ScanStatus.ThreatDetected));
                    Assert.That(host.Tray.CurrentScreen, Is.EqualTo(CurrentScanProgressScreenEnum.Complete));
                    Assert.That(host.Tray.RebootRequired, Is.True);
                    Assert.That(host.Tray.ThreatsIdentified, Is.EqualTo(2));
                }
                finally
                {
                    // The connector is a shared instance; it is cancelled in finally so a failed
                    // assert still stops it before the server pipes are disposed.
                    TrayPipeConnector.Instance.Cancel();
                }
            }
        }
    }
}
