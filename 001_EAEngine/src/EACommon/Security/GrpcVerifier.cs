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
                var remoteUri = new Uri(remoteEndpointUri);
                if ((remoteUri.Host == "localhost" || remoteUri.Host == "127.0.0.1" || remoteUri.Host == "[::1]") && remoteUri.Segments.Length == 3)
                {
                    var pid = Int32.Parse(remoteUri.Segments[2]);
                    if (_fileVerifier.SOLSALIXVerifyProcess((UInt32)pid))
                        return;
                }
            }
            catch { }

            throw new SecurityException("Peer not authorized: " + remoteEndpointUri);
        }
    }
}
