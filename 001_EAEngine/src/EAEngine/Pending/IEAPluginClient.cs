// Until the gRPC contract is generated (grpc issue): the one generated name the engine's own
// interfaces (IHostPluginData, IPluginFactory) carry. The generated partial class joins this one;
// this file goes once Draberia/EA/Rpc is in the build.
namespace Draberia.EA.Rpc
{
    public static partial class IEAPlugin
    {
        public partial class IEAPluginClient
        {
        }
    }
}
