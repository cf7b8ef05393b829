/*
 * Drives the tray's view model through ScanProgressPayload updates sent by the Progress helper, on
 * the host from TrayHostFixture. The tests check that a scan with no initiating user leaves the
 * dialog untouched, and that a ThreatDetected result is not overwritten by a later Clean. They
 * also check how the private communication timer is set, lengthened and removed across phases,
 * including when its Elapsed handler is called directly.
 */
using System.Reflection;
using System.Timers;
using BribeTro;
using BribeTro.Payloads;
using EATray.Enums;
using NUnit.Framework;

namespace AlphaTests.Tray
{
    /// <summary>
    /// The progress dialog's rules: whose scans it shows, which result stands, and the watchdog
    /// that ends a scan as an error when the engine goes quiet.
    /// </summary>
    [TestFixture]
    public class ScanProgressRulesTest : TrayHostFixture
    {
        /// <summary>
        /// Sends one progress update; sid defaults to the fixture's Sid, so only an explicit null
        /// marks a scan without an initiating user.
        /// </summary>
        private void Progress(ScanStatus status, ScanPhaseEnum phase, string sid = Sid, int threats = 0, uint items = 0) =>
            host.Tray.Update(new ScanProgressPayload { InitiatingUserSID = sid, Status = status, Phase = phase, NumberThreatsFound = threats, ItemsScanned = items });

        /// <summary>
        /// Reads the private _communicationTimer by reflection, where null means no watchdog is
        /// running.
        /// </summary>
        private Timer Watchdog => (Timer)typeof(EATray.TrayViewModel).GetField("_communicationTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(host.Tray);

        [Test]
        public void ScheduledOrConsoleScanIsFollowedWithoutShowingItsProgressOrResult()
        {
            // Every update in this test has a null sid, so none of them should touch the
            // user-facing state.
            Progress(ScanStatus.Pending, ScanPhaseEnum.Unknown, sid: null);
            Progress(ScanStatus.InProgress, ScanPhaseEnum.ScanMemory, sid: null, items: 50);
            Progress(ScanStatus.Clean, ScanPhaseEnum.Complete, sid: null);

            Assert.That(host.Tray.NumberOfItemsScanned, Is.EqualTo(0));
            Assert.That(host.Tray.IsCurrentScreenComplete, Is.False);
            Assert.That(host.Tray.IsUserInitiated, Is.False);
        }

        [Test]
        public void FirstResultOfAUserScanStandsAgainstALaterCompletion()
        {
            // StartThreatScan with the fixture's Sid makes the following updates belong to the
            // user's scan.
            host.Tray.StartThreatScan(Sid);
            Progress(ScanStatus.InProgress, ScanPhaseEnum.ScanRegistry);
            Progress(ScanStatus.ThreatDetected, ScanPhaseEnum.Complete, threats: 3);
            // This second Complete update reports Clean, yet the first result with 3 threats must
            // remain.
            Progress(ScanStatus.Clean, ScanPhaseEnum.Complete);

            Assert.That(host.Tray.Status, Is.EqualTo(ScanStatus.ThreatDetected));
            Assert.That(host.Tray.ThreatsIdentified, Is.EqualTo(3));
            Assert.That(host.Tray.IsCurrentScreenComplete, Is.True);
        }

        [Test]
        public void WatchdogWaitsFiveMinutesThenFifteenAfterCompletePhaseAndNotWhileCheckingForUpdates()
        {
            host.Tray.StartThreatScan(Sid);
            Progress(ScanStatus.InProgress, ScanPhaseEnum.ScanMemory);
            Progress(ScanStatus.InProgress, ScanPhaseEnum.ScanFileSystem);
            // 300000 ms is five minutes while scan phases are running.
            Assert.That(Watchdog.Interval, Is.EqualTo(300000));

            Progress(ScanStatus.InProgress, ScanPhaseEnum.Complete);
            // After the Complete phase the interval becomes 900000 ms, fifteen minutes.
            Assert.That(Watchdog.Interval, Is.EqualTo(900000));

            Progress(ScanStatus.InProgress, ScanPhaseEnum.CheckForUpdates);
            // During CheckForUpdates no timer is kept at all.
            Assert.That(Watchdog, Is.Null);
        }

        [Test]
        public void QuietEngineEndsTheUserScanAsError()
        {
            host.Tray.StartThreatScan(Sid);
            Progress(ScanStatus.InProgress, ScanPhaseEnum.ScanMemory);
            Progress(ScanStatus.InProgress, ScanPhaseEnum.ScanStartupFiles);

            // The handler is invoked by reflection, with the timer as sender, instead of waiting
            // five minutes for it to fire.
            typeof(EATray.TrayViewModel).GetMethod("_communicationTimer_Elapsed", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(host.Tray, new object[] { Watchdog, null });

            Assert.That(host.Tray.Status, Is.EqualTo(ScanStatus.Error));
            Assert.That(host.Tray.IsCurrentScreenComplete, Is.True);
            // Ending the scan removes the watchdog, so it cannot fire again.
            Assert.That(Watchdog, Is.Null);
        }
    }
}
