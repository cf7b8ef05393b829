/*
 * Feeds engine messages into the tray through TrayHost and checks where each one lands. The cases
 * are the envelope parser's payload-type checks, scan cancellation and failure, the anti-tamper
 * hash, the reboot-postpone string event, the logging-level reply, and lines that are no envelope
 * at all. Events are built by TrayHost.Event from a payload type name and an object. The reply
 * test builds its Envelope by hand, with the reply serialized as the Message string.
 */
using BribeTro;
using BribeTro.Payloads;
using EAEngine.Pipes;
using EATray;
using EATray.Pipes;
using EATray.Utils;
using Newtonsoft.Json;
using NUnit.Framework;

namespace AlphaTests.Tray
{
    /// <summary>
    /// Engine messages reach the tray's handler for their payload type: events come as Envelopes
    /// named after their payload type, replies as CommandContextWithResults envelopes.
    /// </summary>
    [TestFixture]
    public class TrayEnvelopeTest : TrayHostFixture
    {
        /// <summary>
        /// Registration and device-control events go to their toasts (whose options are WPF
        /// types, so Mono stops short of them), never to the generic payload handler.
        /// </summary>
        [TestCase("EAEngine.DataContract.RegistrationDetails", true, false, false)]
        [TestCase("EATray.Data.DeviceControlData", false, true, false)]
        [TestCase("BribeTro.Payloads.ScanProgressPayload", false, false, true)]
        [TestCase("EAEngine.Policies.EndpointUIOptions", false, false, true)]
        public void EngineEventIsRoutedByItsPayloadType(string payloadType, bool registration, bool deviceControl, bool payload)
        {
            // The payload is an empty anonymous object, since only the type name decides the
            // routing here.
            var envelope = new EnvelopeParser().GetEnvelope(TrayHost.Event(payloadType, new { }));

            Assert.That(envelope.IsRegistrationDetailsPayload(), Is.EqualTo(registration));
            Assert.That(envelope.IsDeviceControlPayload(), Is.EqualTo(deviceControl));
            Assert.That(envelope.IsPayload(), Is.EqualTo(payload));
            if (payload)
            {
                // For generic payloads, the type named in the envelope must resolve back to a type
                // with the same full name.
                Assert.That(envelope.Message.DiscoverPayloadType().FullName, Is.EqualTo(payloadType));
            }
        }

        /// <summary>
        /// Only a cancel made by the controller ends as Cancelled and closes the scan dialog once;
        /// otherwise the scan ends as Error and no dialog is closed.
        /// </summary>
        [TestCase(true, ScanStatus.Cancelled, 1)]
        [TestCase(false, ScanStatus.Error, 0)]
        public void CancelledScanEndsAsCancelledOnlyWhenTheControllerCancelledIt(bool byController, ScanStatus expected, int dialogsClosed)
        {
            host.Tray.StartThreatScan(Sid);

            // The cancelled command is the threat scan started above, so the running scan is the
            // one affected.
            host.Receive(TrayHost.Event(typeof(CancelledCommandPayload).FullName,
                new CancelledCommandPayload { Command = new CommandContext { Command = "command.threat.scan" }, ScanCancelledByController = byController }));

            Assert.That(host.Tray.Status, Is.EqualTo(expected));
            Assert.That(host.ScanDialogClosed, Is.EqualTo(dialogsClosed));
        }

        [Test]
        public void FailedScanCommandResultEndsTheRunningScanAsError()
        {
            host.Tray.StartThreatScan(Sid);

            // The failure result carries the same user SID as the scan started above.
            host.Receive(TrayHost.Event(typeof(CommandResultsPayload).FullName, new CommandResultsPayload
            {
                Command = new CommandContext { Command = "command.threat.scan", InitiatingUserSID = Sid },
                Result = "event.command.failure"
            }));

            Assert.That(host.Tray.Status, Is.EqualTo(ScanStatus.Error));
        }

        [Test]
        public void AntiTamperHashFromTheEngineGuardsServiceControl()
        {
            // For this command, the Result string is taken as the hash itself rather than as a
            // success or failure name.
            host.Receive(TrayHost.Event(typeof(CommandResultsPayload).FullName, new CommandResultsPayload
            {
                Command = new CommandContext { Command = "event.command.anti_tamper_password_updated" },
                Result = "$2a$10$hash"
            }));

            Assert.That(host.AntiTamperPasswordHash, Is.EqualTo("$2a$10$hash"));
        }

        [TestCase("event.toaster.reboot_postpone_triggered", 1)]
        [TestCase("event.other", 0)]
        public void RebootPostponedStringEventClosesTheRebootToast(string data, int closed)
        {
            // A plain string payload: only the reboot-postpone text closes the toast, and any
            // other string leaves it alone.
            host.Receive(TrayHost.Event(typeof(string).FullName, data));

            Assert.That(host.RebootPostponed, Is.EqualTo(closed));
        }

        [Test]
        public void LoggingLevelReplySetsTheLevelTheMenuOffersToToggle()
        {
            // The reply's Data holds the level as JSON, and the value debug maps to
            // LoggingLevel.Debug.
            var reply = new CommandContextWithResults
            {
                CommandContext = new CommandContext { Command = "command.logging.level.set", Data = "{\"value\":\"debug\"}" },
                Json = "{}"
            };
            // Serialized twice: the reply becomes the Message string inside the Envelope, which is
            // then serialized as the line.
            host.Receive(JsonConvert.SerializeObject(new Envelope { TypeName = typeof(CommandContextWithResults).FullName, Message = JsonConvert.SerializeObject(reply) }));

            Assert.That(host.Tray.IconViewModel.LoggingLevel, Is.EqualTo(LoggingLevel.Debug));
        }

        [TestCase("not json")]
        [TestCase("{\"message\":\"no type\"}")]
        public void LinesThatAreNoEnvelopeAreDropped(string line)
        {
            // Malformed JSON and JSON without a type name must both pass through Receive without
            // an exception and leave the scan status at Unknown.
            Assert.DoesNotThrow(() => host.Receive(line));
            Assert.That(host.Tray.Status, Is.EqualTo(ScanStatus.Unknown));
        }
    }
}
