using System;
using Grpc.Core;
using log4net;

namespace EAEngine.Rpc
{
    /// <summary>
    /// Runs the engine side of an RPC whose failure is not reported to the caller: the exception
    /// is logged with the tag and the caller's peer, and the handler still answers.
    /// </summary>
    internal static class RpcHelper
    {
        private static readonly ILog _log = LogManager.GetLogger(nameof(RpcHelper));

        internal static void Execute(Action action, ServerCallContext context, string tag)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _log.Error($"{tag} failed for {context?.Peer}.", ex);
            }
        }
    }
}
