/*
 * Hands out one EAWebClientStore per factory, built on the first GetWebClientStore call from the
 * file wrapper and data folder given at construction.
 */
using log4net;
using SystemInterface.IO;

namespace EAEngine.Http
{
    class EAWebClientStoreFactory : IWebClientStoreFactory
    {
        private static readonly ILog log = LogManager.GetLogger("EAWebClientStoreFactory");

        private EAWebClientStore store;
        private readonly IFile fileWrapper;
        private readonly string dataFolder;

        public EAWebClientStoreFactory(IFile fileWrap, string dataFolder)
        {
            this.fileWrapper = fileWrap;
            this.dataFolder = dataFolder;
        }

        public IWebClientStore GetWebClientStore()
        {
            // Later calls return the same instance, so all callers share one queue and one data
            // file.
            if (store == null)
            {
                store = new EAWebClientStore(fileWrapper, dataFolder);
            }
            return store;
        }

        /// <summary>
        /// Does nothing; the store and its file are left as they are.
        /// </summary>
        public void Cleanup()
        {
        }
    }
}
