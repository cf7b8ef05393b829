/*
 * Decides whether a gRPC peer may connect: on Unix a "unix:" endpoint passes; otherwise a loopback
 * URI passes only if its third path segment parses as a pid that SOLSALIXVerifyProcess accepts,
 * and anything else ends in SecurityException.
 */
using System;
using System.Security;

namespace EACommon.Security
{
    sealed class GrpcVerifier : IGrpcVerifier
    {
        private readonly IFileVerifier _fileVerifier;

        internal GrpcVerifier(IFileVerifier fileVerifier)
        {
            _fileVerifier = fileVerifier;
        }

        public void Verify(string remoteEndpointUri)
        {
            try
            {
                // On Linux the transport (stubs/GrpcDotNetNamedPipes) is a Unix socket, which only
                // callers on this machine reach; Grpc.Core names them "unix:<socket>" with no pid.
                if (Environment.OSVersion.Platform == PlatformID.Unix && remoteEndpointUri.StartsWith("unix:"))
                    return;
                var remoteUri = new Uri(remoteEndpointUri);
                if ((remoteUri.Host == "localhost" || remoteUri.Host == "127.0.0.1" || remoteUri.Host == "[::1]") && remoteUri.Segments.Length == 3)
                {
                    var pid = Int32.Parse(remoteUri.Segments[2]);
                    if (_fileVerifier.SOLSALIXVerifyProcess((UInt32)pid))
                        return;
                }
            }
            catch { }

            // Also reached when parsing throws, because the empty catch swallows the exception.
            throw new SecurityException("Peer not authorized: " + remoteEndpointUri);
        }
    }
}
