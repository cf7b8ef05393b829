/*
 * Reports that a reboot is needed, then either sends the tray a postponable reboot command or
 * restarts the machine itself with a 60-second delay, throwing when the restart call returns
 * nonzero.
 */
using System;
using BribeTro;
using Newtonsoft.Json;
using log4net;

namespace EAEngine
{
    /// <summary>
    /// Restarts the computer for the engine: users are asked through the tray when the reboot may
    /// be postponed, otherwise the machine restarts after a minute.
    /// </summary>
    internal class Rebooter : IRebooter
    {
        private const int RebootDelaySeconds = 60;
        private static readonly ILog log = LogManager.GetLogger("Rebooter");
        private readonly IEAEngine engine;

        public Rebooter(IEAEngine engine)
        {
            this.engine = engine;
        }

        public void Reboot(IEAEngine engine, string product, string message, bool? allowPostpone, string rrule, CommandContext context, RebootReasons reasons)
        {
            // A null engine argument falls back to the engine given to the constructor.
            engine = engine ?? this.engine;
            log.Info($"Reboot requested by {product} ({reasons}): {message}");
            // The reboot-required event goes out first on both paths, including when the user may
            // postpone.
            PostRebootRequiredEventWithoutRebooting(engine, reasons);
            // Only an explicit true allows postponing, and only when the engine can reach the
            // tray; null, false or an engine without tray support leads to the restart below.
            if (allowPostpone == true && engine is IEAEngineSupportTrayIPCEvents tray)
            {
                tray.DoReboot(new RebootPostponeCommand
                {
                    CommandId = Guid.NewGuid(),
                    Product = product,
                    Message = message,
                    AllowPostponeReboot = true,
                    TimeUntilRestart = RebootDelaySeconds,
                    NotifyAllUsers = true,
                    InitiatingUuId = context?.UuId,
                    InitiatingScheduleId = context?.ScheduleId
                });
                return;
            }
            var result = engine.Machine.Restart(RebootDelaySeconds, message);
            if (result != 0)
            {
                throw new InvalidOperationException($"Restart of the machine failed with {result}");
            }
        }

        /// <summary>
        /// Tells the management server that the machine needs a reboot, and why.
        /// </summary>
        public void PostRebootRequiredEventWithoutRebooting(IEAEngine engine, RebootReasons reasons)
        {
            engine = engine ?? this.engine;
            log.Info($"Reboot required: {reasons}");
            // The reasons are sent twice, as their numeric value and as the enum's text.
            engine.NebulaEvent("event.machine.reboot.required", new CommandContext
            {
                Command = "event.machine.reboot.required",
                Data = JsonConvert.SerializeObject(new { reboot_reasons = (ulong)reasons, reasons = reasons.ToString() })
            });
        }
    }
}
