/*
 * Receives scan notifications from the tray over gRPC. Both handlers verify the caller's peer,
 * then run their work inside RpcHelper.Execute under a label naming the handler. Progress updates
 * are converted with ConverterExtensions before reaching the engine, while scanner state changes
 * are cast straight to the domain PluginState.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using log4net;
using Draberia.EA.Rpc;
using System.Threading.Tasks;

namespace EAEngine.Rpc
{
    public class IEAEngineSupportTrayIPCScanEventsRpc : IEAEngineSupportTrayIPCScanEvents.IEAEngineSupportTrayIPCScanEventsBase
    {
        private readonly EAEngine _engine;
        internal IEAEngineSupportTrayIPCScanEventsRpc(EAEngine engine) { _engine = engine; }

        public override Task<Empty> FireScanProgressUpdate(ScanProgressPayload request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            RpcHelper.Execute(() =>
            {
                // Conversion happens inside the helper call, so a failure while converting is
                // handled the same way as one raised by the engine.
                var update = request.ToBribeTroScanProgressPayload();
                _engine.FireScanProgressUpdate(update);
            }, context, "IEAEngineSupportTrayIPCScanEventsRpc.FireScanProgressUpdate");
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> FireScannerStateChanged(TrayIPCScanEvents request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            RpcHelper.Execute(() =>
            {
                var pluginState = request.PluginState;
                // PluginState is forwarded by its number, which both enums share.
                _engine.FireScannerStateChanged((BribeTro.PluginState)pluginState);
            }, context, "IEAEngineSupportTrayIPCScanEventsRpc.FireScannerStateChanged");
            return Task.FromResult(new Empty());
        }
    }
}
