/*
 * Two gRPC services that forward calls from the plug-in hosts to the engine. Each handler first
 * passes the caller's peer to the engine's GrpcVerifier and only then calls the engine. It answers
 * with an already completed task, because the work runs synchronously on the call's thread. A null
 * context gives Verify a null peer.
 */
using System.Threading.Tasks;
using Draberia.EA.Rpc;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace EAEngine.Rpc
{
    /// <summary>
    /// Relays the plug-in hosts' update notices to the engine's ELAM handling.
    /// </summary>
    public class ManageELAMRpc : IManageELAM.IManageELAMBase
    {
        private readonly EAEngine _engine;
        internal ManageELAMRpc(EAEngine engine) { _engine = engine; }

        public override Task<Empty> BeforeUpdateApplied(Empty request, ServerCallContext context)
        {
            // If Verify throws, the engine's update handling is not reached and the caller gets
            // the failure.
            _engine.GrpcVerifier.Verify(context?.Peer);
            ((BribeTro.IManageELAM)_engine).BeforeUpdateApplied();
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> AfterUpdateApplied(Empty request, ServerCallContext context)
        {
            // The ELAM calls go through the engine's BribeTro.IManageELAM implementation, so the
            // cast needs the engine to implement it.
            _engine.GrpcVerifier.Verify(context?.Peer);
            ((BribeTro.IManageELAM)_engine).AfterUpdateApplied();
            return Task.FromResult(new Empty());
        }
    }

    /// <summary>
    /// Relays the uri host exclusions between the plug-in hosts and the engine.
    /// </summary>
    public class UriHostExclusionsRpc : IEAEngineHasUriHostExclusions.IEAEngineHasUriHostExclusionsBase
    {
        private readonly EAEngine _engine;
        internal UriHostExclusionsRpc(EAEngine engine) { _engine = engine; }

        public override Task<ListMessage> GetUriHosts(Empty request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            // The engine's hosts are copied into the repeated Values field of a new message; later
            // changes to the engine's list do not reach the answer.
            var hosts = new ListMessage();
            hosts.Values.AddRange(_engine.GetUriHosts());
            return Task.FromResult(hosts);
        }

        public override Task<Empty> AddUriHosts(ListMessage request, ServerCallContext context)
        {
            _engine.GrpcVerifier.Verify(context?.Peer);
            // The request's Values are handed to the engine as they arrived, with no filtering of
            // empty or duplicate hosts here.
            _engine.AddUriHosts(request.Values);
            return Task.FromResult(new Empty());
        }
    }
}
