// Stand-in for GrpcDotNetNamedPipes.NamedPipeChannel (the library is not served): the client end
// of a pipe, here a Grpc.Core channel to the Unix domain socket NamedPipeServer listens on.
using System.IO;
using Grpc.Core;

namespace GrpcDotNetNamedPipes
{
    public class NamedPipeChannel : CallInvoker
    {
        private readonly CallInvoker _invoker;

        /// <summary>serverName "." is this machine, the only one a Unix socket reaches.</summary>
        public NamedPipeChannel(string serverName, string pipeName)
        {
            _invoker = new Channel(Address(pipeName) + ":0", ChannelCredentials.Insecure).CreateCallInvoker();
        }

        /// <summary>
        /// The socket named after the pipe, in the temp folder. Grpc.Core appends the port to a
        /// server's address, so the socket file itself ends in ":0".
        /// </summary>
        internal static string Address(string pipeName) => "unix:" + Path.Combine(Path.GetTempPath(), pipeName);

        public override TResponse BlockingUnaryCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string host, CallOptions options, TRequest request)
            => _invoker.BlockingUnaryCall(method, host, options, request);

        public override AsyncUnaryCall<TResponse> AsyncUnaryCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string host, CallOptions options, TRequest request)
            => _invoker.AsyncUnaryCall(method, host, options, request);

        public override AsyncServerStreamingCall<TResponse> AsyncServerStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string host, CallOptions options, TRequest request)
            => _invoker.AsyncServerStreamingCall(method, host, options, request);

        public override AsyncClientStreamingCall<TRequest, TResponse> AsyncClientStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string host, CallOptions options)
            => _invoker.AsyncClientStreamingCall(method, host, options);

        public override AsyncDuplexStreamingCall<TRequest, TResponse> AsyncDuplexStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string host, CallOptions options)
            => _invoker.AsyncDuplexStreamingCall(method, host, options);
    }
}
