/*
 * Starts a real engine in a temporary folder, stores a setting and serves it over
 * EngineRpcServer's named pipe. It reads the setting back through a generated IEAEngine client. A
 * second test calls GetSiriusChannel with no server call context and expects a SecurityException.
 */
using System.IO;
using System.Security;
using Draberia.EA.Rpc;
using EAEngine.Rpc;
using Google.Protobuf.WellKnownTypes;
using GrpcDotNetNamedPipes;
using NUnit.Framework;

namespace AlphaTests.Rpc
{
    /// <summary>
    /// A plug-in host's IEAEngine client reaches the engine's gRPC server (EngineRPC) through the pipe transport
    /// and reads the engine's answer.
    /// </summary>
    [TestFixture]
    public class EngineRpcTest
    {
        [Test]
        public void IEAEngineClientReadsASettingThroughEngineRpc()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var engine = new EAEngine.EAEngine();
            // The same temporary folder is passed for both folder arguments and removed after the
            // test.
            engine.Configure((EAControllerDomain.ISettingsParser)null, folder, folder);
            engine.Save(null, "EngineRpcTest", "answer");
            var server = EngineRpcServer.Start(engine);
            try
            {
                // "." names the local machine, and the pipe name is the one the server listens on.
                var client = new IEAEngine.IEAEngineClient(new NamedPipeChannel(".", EngineRpcServer.PipeName));

                Assert.AreEqual("answer", client.SettingsStoreGetValue(new StringValue { Value = "EngineRpcTest" }).Value);
            }
            finally
            {
                // Teardown order: the server process first, then the engine it serves, then the
                // folder the engine wrote to.
                server.Kill();
                engine.OnShutdown();
                Directory.Delete(folder, true);
            }
        }

        [Test]
        public void SiriusChannelIsRefusedToAnUnverifiedCaller()
        {
            Assert.Throws<SecurityException>(() => new EngineRPC(new EAEngine.EAEngine()).GetSiriusChannel(new Empty(), null));
        }
    }
}
