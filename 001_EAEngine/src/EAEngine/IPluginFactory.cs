using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BribeTro;
using static Draberia.EA.Rpc.IEAPlugin;
using EACommon.Utils;

namespace EAEngine
{
    public interface IPluginFactory
    {
        /// <summary>
        /// Reads the version of the named plugin.
        /// </summary>
        Version GetPluginVersion(string pluginName);
        /// <summary>
        /// The returned int is the started plugin's process id.
        /// </summary>
        int LoadPluginAsProcess(string pluginAbsolutePath);
        /// <summary>
        /// Starts the plugin's host process and returns its connection once the host is ready, or
        /// after 30 seconds with PipeServerExists false.
        /// </summary>
        Rpc.IHostPluginData LoadHostPlugin(string pluginFolderName, string productName, string clientAbsolutePath);

        /// <summary>
        /// Load a plugin library in the current app domain
        /// </summary>
        /// <param name="pluginName">A valid plugin to load</param>
        /// <returns>An instance of the loaded class</returns>
        IEAPlugin LoadPlugin(string pluginName);

        /// <summary>
        /// Returns the loaded instance of the specified plugin
        /// </summary>
        /// <param name="productName">The product name of the plugin</param>
        /// <returns></returns>
        IEAPlugin GetPlugin(string productName);
        /// <summary>
        /// Looks up by name, where GetPlugin looks up by product name.
        /// </summary>
        IEAPlugin GetPluginByName(string name);

        void UnloadPlugin(string name);
        Task UnloadPlugins();

        //called blindly from IEAPlugin to notify the plugin manager that the plugin is about to be unloaded
        void PluginUnloading(string name);

        
        /// <summary>
        /// returns a list of the plugins that are currently loaded
        /// </summary>
        /// <returns>list of IEAPlugin</returns>
        List<KeyValuePair<string,PluginData>> GetPlugins();
        void UninstallPlugins();

        /// <summary>
        /// Will uninstall all plugins after the plugins included in the list.
        /// Returns the list of plugins that were not uninstalled.
        /// </summary>
        /// <param name="pluginsToKeep"></param>
        /// <returns></returns>
        IEnumerable<string> UninstallPluginsExceptFor(IEnumerable<string> pluginsToKeep);
      /// <summary>
      /// pipeExists says whether the plugin's pipe is already there.
      /// </summary>
      void UninstallNewPlugin(IEAPluginClient pluginClient, string pluginName, string pluginFolderName, bool pipeExists);

        /// <summary>
        /// Merges this plugin's reboot needs into rebootReasons and returns the result.
        /// </summary>
        RebootReasons UpdateRebootReasons(string name, RebootReasons rebootReasons);
    }

}
