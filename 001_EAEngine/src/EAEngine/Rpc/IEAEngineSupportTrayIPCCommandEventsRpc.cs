/*
 * Receives the tray's command-cancelled notification over gRPC, checks the caller's peer, converts
 * the payload with ConverterExtensions and raises it through the engine.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using log4net;
using Draberia.EA.Rpc;
using System.Threading.Tasks;

namespace EAEngine.Rpc
{
    public class IEAEngineSupportTrayIPCCommandEventsRpc : IEAEngineSupportTrayIPCCommandEvents.IEAEngineSupportTrayIPCCommandEventsBase
    {
        private readonly EAEngine _engine;
        internal IEAEngineSupportTrayIPCCommandEventsRpc(EAEngine engine) { _engine = engine; }

        public override Task<Empty> FireCommandCancelled(CancelledCommandPayload request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            // A payload without a command gives a domain payload whose Command is null.
            var cancelled = request.ToBribeTroCancelledCommandPayload();
            _engine.FireCommandCancelled(cancelled);
            return Task.FromResult(new Empty());
        }
    }
}
