/*
 * Hands out one PolicyHandler shared across the process. The first GetInstance call builds it from
 * the given dependencies and a decompressor from CompressionFactory. Every later call returns that
 * same object and ignores its arguments.
 */
using EAEngine.Boomerang;
using EAEngine.Compression;
using EAEngine.SiriusIntegration;
using EAEngine.SoftwareUpdates;
using EAEngine.SystemIO;


namespace EAEngine.Policies
{
    class PolicyHandlerFactory : IPolicyHandlerFactory
    {
        /// <summary>
        /// Static, so it is shared by every factory instance, not just this one.
        /// </summary>
        private static IPolicyHandler instance;
        public IPolicyHandler GetInstance(IEAEngineInternal engine, IBoomerangHandler boomerang, IPluginFactory pluginFactory, 
            ISiriusWrapper siriusWrapper, ISoftwareUpdateControl softwareUpdateControl,
            IDirectoryInfoFactory directoryInfoFactory)
        {
            if (instance == null)
            {
                instance = new PolicyHandler(engine, boomerang, pluginFactory, siriusWrapper, new CompressionFactory().GetDecompressor(), 
                    softwareUpdateControl, directoryInfoFactory);
            }
            return instance;
        }
    }
}
