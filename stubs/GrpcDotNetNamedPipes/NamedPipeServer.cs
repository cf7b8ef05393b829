// Stand-in for GrpcDotNetNamedPipes.NamedPipeServer (the library is not served): serves the
// services bound through ServiceBinder with Grpc.Core on a Unix domain socket named after the
// pipe (see NamedPipeChannel.Address). Grpc.Core names a caller "unix:<socket path>:0".
using System;
using Grpc.Core;

namespace GrpcDotNetNamedPipes
{
    public class NamedPipeServer : IDisposable
    {
        private readonly Server _server;
        private readonly Binder _binder = new Binder();

        public NamedPipeServer(string pipeName)
        {
            _server = new Server { Ports = { new ServerPort(NamedPipeChannel.Address(pipeName), 0, ServerCredentials.Insecure) } };
        }

        public ServiceBinderBase ServiceBinder => _binder;

        public void Start()
        {
            _server.Services.Add(_binder.Methods.Build());
            _server.Start();
        }

        public void Kill() => _server.KillAsync().Wait();

        public void Dispose() => Kill();

        private sealed class Binder : ServiceBinderBase
        {
            public readonly ServerServiceDefinition.Builder Methods = ServerServiceDefinition.CreateBuilder();

            public override void AddMethod<TRequest, TResponse>(Method<TRequest, TResponse> method, UnaryServerMethod<TRequest, TResponse> handler)
                => Methods.AddMethod(method, handler);
        }
    }
}
