using System;
using Grpc.Core;
using Grpc.Core.Interceptors;

namespace EAEngine.Rpc
{
    /// <summary>
    /// Client side of the calls to one process-hosted plugin: a failed call is rethrown naming the
    /// method and the plugin's package id, with the RpcException as its inner exception (callers
    /// skip plugins whose InnerException is StatusCode.Unimplemented).
    /// </summary>
    public class GrpcInterceptor : Interceptor
    {
        private readonly string _packageId;

        public GrpcInterceptor(string packageId) { _packageId = packageId; }

        public override TResponse BlockingUnaryCall<TRequest, TResponse>(TRequest request, ClientInterceptorContext<TRequest, TResponse> context, BlockingUnaryCallContinuation<TRequest, TResponse> continuation)
        {
            try
            {
                return continuation(request, context);
            }
            catch (RpcException ex)
            {
                throw new InvalidOperationException($"{context.Method.FullName} failed on plugin {_packageId}.", ex);
            }
        }
    }
}
