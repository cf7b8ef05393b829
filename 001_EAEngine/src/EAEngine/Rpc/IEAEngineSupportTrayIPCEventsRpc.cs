/*
 * Receives tray status updates over gRPC. After the peer check, the status and product codes are
 * mapped by number to the domain enums and passed to the engine together.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using log4net;
using Draberia.EA.Rpc;
using System.Threading.Tasks;

namespace EAEngine.Rpc
{
    public class IEAEngineSupportTrayIPCEventsRpc : IEAEngineSupportTrayIPCEvents.IEAEngineSupportTrayIPCEventsBase
    {
        private readonly EAEngine _engine;
        internal IEAEngineSupportTrayIPCEventsRpc(EAEngine engine) { _engine = engine; }

        public override Task<Empty> FireStatusUpdate(TrayIPCEvents request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            // A number with no name in the domain enum passes through as that number.
            var statusCode = request.StatusCode.ToBribeTroTrayStatusEnum();
            var productCode = request.ProductCode.ToBribeTroProductCodeEnum();
            _engine.FireStatusUpdate(statusCode, productCode);
            return Task.FromResult(new Empty());
        }
    }
}
