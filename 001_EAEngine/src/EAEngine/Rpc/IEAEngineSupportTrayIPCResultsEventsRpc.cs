/*
 * Receives command results from the tray over gRPC, verifies the peer, converts the payload so its
 * context becomes the domain Command, and raises it on the engine.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using log4net;
using Draberia.EA.Rpc;
using System.Threading.Tasks;

namespace EAEngine.Rpc
{
    public class IEAEngineSupportTrayIPCResultsEventsRpc : IEAEngineSupportTrayIPCResultsEvents.IEAEngineSupportTrayIPCResultsEventsBase
    {
        private readonly EAEngine _engine;
        internal IEAEngineSupportTrayIPCResultsEventsRpc(EAEngine engine) { _engine = engine; }

        public override Task<Empty> FireCommandResults(CommandResultsPayload request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            // A missing context arrives as a null Command.
            var results = request.ToBribeTroCommandResultsPayload();
            _engine.FireCommandResults(results);
            return Task.FromResult(new Empty());
        }
    }
}
