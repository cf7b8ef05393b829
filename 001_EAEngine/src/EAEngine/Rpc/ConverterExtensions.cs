/*
 * Translates messages between the gRPC types in Draberia.EA.Rpc and the BribeTro domain types used
 * by the engine, in whichever direction each call needs. Record types are copied field by field
 * into new objects. Nested command contexts go through ToBribeTroCommandContext, and enums are
 * converted by casting their numeric value. The methods hold no state and can be called in any
 * order; the RPC service classes call them on each incoming request before handing data to the
 * engine, and on outgoing replies before returning them.
 */
using System;
using System.Linq;
using CmdContext = BribeTro.CommandContext;
using CmdContextGrpc = Draberia.EA.Rpc.CommandContext;
using CmdCompletion = BribeTro.CommandCompletion;
using CmdCompletionGrpc = Draberia.EA.Rpc.CommandCompletion;
using RebootValue = Draberia.EA.Rpc.RebootPostponeCommand;
using RebootValueReflect = BribeTro.RebootPostponeCommand;

namespace EAEngine.Rpc
{
    /// <summary>
    /// Converts between the gRPC message types and the BRAVETO domain types. The enum converters
    /// cast by numeric value, so both enum definitions must keep matching numbers for each member.
    /// </summary>
    static class ConverterExtensions
    {
        /// <summary>
        /// A null gRPC context gives null, so payloads whose nested command is unset still convert
        /// without throwing. ErrorCode and SequenceId are nullable on the gRPC side and become 0
        /// when absent; for example, a message with no SequenceId yields a domain context with
        /// SequenceId 0.
        /// </summary>
        internal static CmdContext ToBribeTroCommandContext(this CmdContextGrpc ctx)
        {
            if (ctx == null) return null;
            return new CmdContext
            {
                UuId = ctx.Uuid,
                ScheduleId = ctx.ScheduleId,
                ScheduleEtag = ctx.ScheduleEtag,
                Timestamp = ctx.Timestamp,
                Command = ctx.Command,
                ErrorCode = ctx.ErrorCode ?? 0,
                ErrorMessage = ctx.ErrorMessage,
                InitiatingUserSID = ctx.InitiatingUserSid,
                User = ctx.User,
                UserJobId = ctx.UserJobId,
                Data = ctx.Data,
                IsExecuting = ctx.IsExecuting,
                IsCancelled = ctx.IsCancelled,
                IsComplete = ctx.IsComplete,
                IsSequenced = ctx.IsSequenced,
                SequenceId = ctx.SequenceId ?? 0
            };
        }

        /// <summary>
        /// Reverse of ToBribeTroCommandContext, but with no null check, so the caller must pass a
        /// context. The domain ErrorCode and SequenceId are assigned straight into the gRPC fields.
        /// </summary>
        internal static CmdContextGrpc ToGrpcCommandContext(this CmdContext ctx)
        {
            return new CmdContextGrpc
            {
                Uuid = ctx.UuId,
                ScheduleId = ctx.ScheduleId,
                ScheduleEtag = ctx.ScheduleEtag,
                Timestamp = ctx.Timestamp,
                Command = ctx.Command,
                ErrorCode = ctx.ErrorCode,
                ErrorMessage = ctx.ErrorMessage,
                InitiatingUserSid = ctx.InitiatingUserSID,
                User = ctx.User,
                UserJobId = ctx.UserJobId,
                Data = ctx.Data,
                IsExecuting = ctx.IsExecuting,
                IsCancelled = ctx.IsCancelled,
                IsComplete = ctx.IsComplete,
                IsSequenced = ctx.IsSequenced,
                SequenceId = ctx.SequenceId
            };
        }

        /// <summary>
        /// Only the error code and message are carried over; the domain property is spelled Mesage
        /// and must be used as it stands.
        /// </summary>
        internal static CmdCompletion ToBribeTroCommandCompletion(this CmdCompletionGrpc cc)
        {
            return new CmdCompletion { ErrorCode = cc.ErrorCode, Mesage = cc.Message };
        }

        /// <summary>
        /// A null input returns null, so an exclusion without options keeps ExcludeFrom unset in
        /// the reply. The brute-force flag changes capitalisation between the two types.
        /// </summary>
        internal static Draberia.EA.Rpc.ExcludeFromOptions ToGrpcExcludeFromOptions(this NebulaExclusions.DataContract.ExcludeFromOptions efo)
        {
            if (efo != null)
            {
                return new Draberia.EA.Rpc.ExcludeFromOptions()
                {
                    ExploitProtection = efo.ExploitProtection,
                    MalwareProtection = efo.MalwareProtection,
                    RansomwareProtection = efo.RansomwareProtection,
                    WebsiteProtection = efo.WebsiteProtection,
                    SuspiciousActivity = efo.SuspiciousActivity,
                    BruteforceProtection = efo.BruteForceProtection
                };
            }
            return null;
        }

        /// <summary>
        /// Casts by numeric value: a domain member numbered 2 becomes the gRPC member numbered 2,
        /// whatever its name, so the numbering of both enums must stay aligned.
        /// </summary>
        internal static Draberia.EA.Rpc.ExclusionType ToGrpcExclusionType(this NebulaExclusions.DataContract.ExclusionType et)
        {
            try
            {
                Draberia.EA.Rpc.ExclusionType result = (Draberia.EA.Rpc.ExclusionType)et;
                return result;
            }
            catch (Exception)
            {
                return Draberia.EA.Rpc.ExclusionType.Uknown;
            }
        }

        /// <summary>
        /// Builds a Guid from CommandId, so a value the Guid constructor rejects throws out of this
        /// method and out of the RPC that called it. RemindMeIntervals is copied into a new array,
        /// and RebootReasons goes through int so its number is carried over unchanged.
        /// </summary>
        internal static RebootValueReflect ToBravetoRebootPostponeCommand(this RebootValue ctx) 
        {
            return new RebootValueReflect
            {
                CommandId = new System.Guid(ctx.CommandId),
                Product = ctx.Product,
                AllowPostponeReboot = ctx.AllowPostponeReboot,
                RemindMe = ctx.RemindMe,
                RemindMeIntervals = ctx.RemindMeIntervals.ToArray(),
                Message = ctx.Message,
                TimeUntilRestart = ctx.TimeUntilRestart,
                NotifyAllUsers = ctx.NotifyAllUsers,
                InitiatingUuId = ctx.InitiatingUuid,
                InitiatingScheduleId = ctx.InitiatingScheduleId,
                RebootReasons = (BribeTro.RebootReasons)(int)ctx.RebootReasons
            };
        }

        /// <summary>
        /// Unlike the other record converters, a null input gives an empty message with default
        /// values rather than null, so the caller always gets an object to return.
        /// </summary>
        internal static Draberia.EA.Rpc.SettingsProxy ToGrpcSettingsProxy(this BribeTro.SettingsProxy ctx)
        {
            Draberia.EA.Rpc.SettingsProxy result = new Draberia.EA.Rpc.SettingsProxy();
            if(ctx != null)
            {
                result.Enabled = ctx.Enabled;
                result.Server = ctx.Server;
                result.Port = ctx.Port;
                result.UserName = ctx.UserName;
                result.Password = ctx.Password;
                result.Clear = ctx.Clear;
                result.BypassOnLocal = ctx.BypassOnLocal;
            }
            return result;
        }

        /// <summary>
        /// Same numeric cast as ToGrpcExclusionType: the domain result number 1 becomes the gRPC
        /// member numbered 1.
        /// </summary>
        internal static Draberia.EA.Rpc.ResultType ToGrpcResultType(this BribeTro.ResultType ctx)
        {
            try
            {
                Draberia.EA.Rpc.ResultType resultType = (Draberia.EA.Rpc.ResultType)ctx;
                return resultType;
            }
            catch
            {
                return Draberia.EA.Rpc.ResultType.Unknown;
            }
        }

        /// <summary>
        /// Tray status travels by number, so adding a member on one side only shifts nothing but
        /// leaves that number without a matching name on the other.
        /// </summary>
        internal static BribeTro.TrayStatusEnum ToBribeTroTrayStatusEnum(this Draberia.EA.Rpc.TrayStatusEnum tse)
        {
            try
            {
                BribeTro.TrayStatusEnum result = (BribeTro.TrayStatusEnum)tse;
                return result;
            }
            catch
            {
                return BribeTro.TrayStatusEnum.DefaultMsg;
            }
        }

        /// <summary>
        /// Product codes are cast by number like the other enums; both definitions must assign the
        /// same number to each product.
        /// </summary>
        internal static BribeTro.ProductCodeEnum ToBribeTroProductCodeEnum(this Draberia.EA.Rpc.ProductCodeEnum pce)
        {
            try
            {
                BribeTro.ProductCodeEnum result = (BribeTro.ProductCodeEnum)pce;
                return result;
            }
            catch
            {
                return BribeTro.ProductCodeEnum.Default;
            }
        }

        /// <summary>
        /// Scan status is cast by number; the domain enum must keep the gRPC numbering.
        /// </summary>
        internal static BribeTro.ScanStatus ToBribeTroScanStatus(this Draberia.EA.Rpc.ScanStatus ss)
        {
            try
            {
                BribeTro.ScanStatus result = (BribeTro.ScanStatus)ss;
                return result;
            }
            catch
            {
                return BribeTro.ScanStatus.UnknownError;
            }
        }

        /// <summary>
        /// Scan phases are cast by number, in the same way as the other enum converters.
        /// </summary>
        internal static BribeTro.ScanPhaseEnum ToBribeTroScanPhaseEnum(this Draberia.EA.Rpc.ScanPhaseEnum spe)
        {
            try
            {
                BribeTro.ScanPhaseEnum result = (BribeTro.ScanPhaseEnum)spe;
                return result;
            }
            catch
            {
                return BribeTro.ScanPhaseEnum.ScanFileSystem;
            }
        }

        /// <summary>
        /// The nested command goes through ToBribeTroCommandContext, so an unset command arrives as
        /// null.
        /// </summary>
        internal static BribeTro.Payloads.CancelledCommandPayload ToBribeTroCancelledCommandPayload(this Draberia.EA.Rpc.CancelledCommandPayload ccp)
        {
            return new BribeTro.Payloads.CancelledCommandPayload
            {
                Command = ToBribeTroCommandContext(ccp.Command),
                ScanCancelledByController = ccp.ScanCancelledByController
            };
        }

        /// <summary>
        /// Enum fields go through the numeric-cast helpers above and the initiating command through
        /// ToBribeTroCommandContext; all other fields are copied as they are.
        /// </summary>
        internal static BribeTro.Payloads.ScanProgressPayload ToBribeTroScanProgressPayload(this Draberia.EA.Rpc.ScanProgressPayload spp)
        {
            return new BribeTro.Payloads.ScanProgressPayload
            {
                InitiatingUserSID = spp.InitiatingUserSid,
                InitiatingCommand = ToBribeTroCommandContext(spp.InitiatingCommand),
                ProductCode = ToBribeTroProductCodeEnum(spp.ProductCode),
                Status = ToBribeTroScanStatus(spp.ScanStatus),
                StartTime = spp.StartTime,
                StopTime = spp.StopTime,
                NumberThreatsFound = spp.NumberThreatsFound,
                RebootRequired = spp.RebootRequired,
                ItemsScanned = spp.ItemsScanned,
                Elapsed = spp.Elapsed,
                Phase = ToBribeTroScanPhaseEnum(spp.ScanPhase),
                CurrentScanObject = spp.CurrentScanObject,
                UpdateForNewSubscriber = spp.UpdateForNewSubscriber
            };
        }

        /// <summary>
        /// The gRPC field Context maps to Command in the domain payload; a missing context becomes
        /// null.
        /// </summary>
        internal static BribeTro.Payloads.CommandResultsPayload ToBribeTroCommandResultsPayload(this Draberia.EA.Rpc.CommandResultsPayload crp)
        {
            return new BribeTro.Payloads.CommandResultsPayload
            {
                Command = ToBribeTroCommandContext(crp.Context),
                Result = crp.Result
            };
        }

        /// <summary>
        /// The defer mode is cast by number into DeferSaveSettings, so both enums must number their
        /// members alike.
        /// </summary>
        internal static BribeTro.DeferSaveSettings ToBribeTroDeferSaveSettings(this Draberia.EA.Rpc.DeferSaveSettings dss)
        {
            try
            {
                BribeTro.DeferSaveSettings result = (BribeTro.DeferSaveSettings)dss;
                return result;
            }
            catch { return BribeTro.DeferSaveSettings.NoDefer; }
        }
    }
}
