using System;
using System.Security;
using EACommon.Security;
using NUnit.Framework;

namespace AlphaTests.Rpc
{
    /// <summary>
    /// On Linux the engine's gRPC callers arrive through the Unix-socket transport; any other peer
    /// (a TCP caller, a malformed name) is refused.
    /// </summary>
    [TestFixture]
    public class GrpcVerifierTest
    {
        [Test]
        public void AcceptsUnixSocketCallersAndRefusesOthers()
        {
            Assume.That(Environment.OSVersion.Platform, Is.EqualTo(PlatformID.Unix));
            var verifier = new GrpcVerifier(null);

            Assert.DoesNotThrow(() => verifier.Verify("unix:/tmp/EAEngine:0"));
            Assert.Throws<SecurityException>(() => verifier.Verify("ipv4:127.0.0.1:50051"));
            Assert.Throws<SecurityException>(() => verifier.Verify(null));
        }
    }
}
