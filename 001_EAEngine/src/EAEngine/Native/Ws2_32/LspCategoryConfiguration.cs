/*
 * Resets the Winsock LSP category of the executables under the engine's root folder, skipping any
 * path that contains the plugin folder path. Applications outside the root folder are left alone.
 */
using System;
using System.IO;
using System.Linq;
using log4net;

namespace EAEngine.Native.Ws2_32
{
    /// <summary>
    /// The agent's programs are registered as LSP-exempt applications; on uninstall the
    /// registration is taken away again.
    /// </summary>
    internal class LspCategoryConfiguration
    {
        private static readonly ILog log = LogManager.GetLogger("LspCategoryConfiguration");
        private readonly IEAEngineInternal engine;
        private readonly IWs2_32 ws2_32;

        /// <summary>
        /// The public constructor uses the real Ws2_32; the internal one takes an IWs2_32 so
        /// another implementation can be supplied.
        /// </summary>
        public LspCategoryConfiguration(IEAEngineInternal engine) : this(engine, new Ws2_32())
        {
        }

        internal LspCategoryConfiguration(IEAEngineInternal engine, IWs2_32 ws2_32)
        {
            this.engine = engine;
            this.ws2_32 = ws2_32;
        }

        public void ClearApplicationCategory()
        {
            // The search is recursive and sits outside the try, so an error listing the root
            // folder reaches the caller.
            foreach (var exe in Directory.GetFiles(engine.RootFolder, "*.exe", SearchOption.AllDirectories).Where(f => !f.Contains(engine.PluginFolder)))
            {
                try
                {
                    // Only executables that have a category are reset; an error on one file is
                    // logged at debug level and the scan moves on to the next.
                    if (ws2_32.GetApplicationCategory(exe) != null)
                    {
                        ws2_32.RemoveApplicationCategory(exe);
                        log.Info("LSP category removed from " + exe);
                    }
                }
                catch (Exception ex)
                {
                    log.Debug("Could not clear the LSP category of " + exe, ex);
                }
            }
        }
    }
}
