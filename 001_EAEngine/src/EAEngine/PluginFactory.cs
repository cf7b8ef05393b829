/*
 * Creates, tracks and tears down engine plugins in two forms. In-process plugins are each loaded
 * into their own AppDomain through a loader type found in a verified assembly. Out-of-process
 * plugins run inside EAPluginHost.exe and are reached over a gRPC named-pipe channel. The domains
 * dictionary, locked on itself, holds the shared state for in-process plugins, while host plugins
 * are tracked in the policy handler's HostPlugins list. Uninstall paths stop a plugin, run its
 * cleanup, unload or exit it, and then delete its folder's files through SafeFileDelete.
 * UpdateRebootReasons separately suppresses the asset plugin's pending-reboot reasons after 24
 * hours and throttles the reboot event.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EAEngine.Conditions;
using static EAEngine.Native.WindowSession;
using static EAEngine.Native.WindowSession.Native;
using EAEngine.Policies;
using EAEngine.Rpc;
using EAEngine.UserModules;
using GrpcDotNetNamedPipes;
using Microsoft.Win32;
using BribeTro;
using EACommon.Security;
using EACommon.Uninstall;
using EACommon.Utils;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core.Interceptors;
using log4net;
using log4net.Appender;
using Process = System.Diagnostics.Process;

namespace EAEngine
{
	[Serializable]
	internal class PluginFactory : IPluginFactory
	{
		/// <summary>
		/// Bit flags handed to the native CreateProcessWithSamePPL and combined with OR;
		/// LoadPluginAsProcess passes only HiddenWindow.
		/// </summary>
		[Flags]
		private enum MbCutCreateProcessFlags : uint
		{
			None = 0u,
			InheritHandles = 1u,
			InheritWorkingDirectory = 2u,
			CreateSuspended = 4u,
			HiddenWindow = 8u
		}

		private readonly IEAEngineInternal _engineInternal;

		private static readonly ILog log;

		/// <summary>
		/// Preferred plugin assembly file names, which FindAssembly tries in this order before
		/// scanning other DLLs; index 0 also identifies the asset plugin in UpdateRebootReasons.
		/// </summary>
		internal static readonly string[] KnownAssemblies;

		/// <summary>
		/// Maps a plugin client file name, compared case-insensitively, to the package id that
		/// LoadHostPlugin uses for the pipe name and the interceptor.
		/// </summary>
		internal static readonly Dictionary<string, string> ProductPackageMap;

		public const string AssetManagerProductName = "Asset Manager";

		public const string AssetManagerPluginName = "AssetMgmtPlugin";

		public const int AssetRebootReasonsHours = 24;

		/// <summary>
		/// In-process plugins keyed by plugin folder name; readers and writers lock on this
		/// dictionary itself, and UnloadPlugin unloads a domain only after releasing that lock.
		/// </summary>
		private Dictionary<string, PluginData> domains = new Dictionary<string, PluginData>();

		public PluginFactory(IEAEngineInternal engine)
		{
			_engineInternal = engine;
			// These process-level variables are read by the .NET host: DOTNET_ROOT points it at
			// the bundled Runtime folder and DOTNET_MULTILEVEL_LOOKUP=0 stops it searching global
			// install locations.
			string runtimeFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Runtime");
			log.Debug(".NET Runtime folder: " + runtimeFolder + ".");
			Environment.SetEnvironmentVariable("DOTNET_ROOT", runtimeFolder, EnvironmentVariableTarget.Process);
			Environment.SetEnvironmentVariable("DOTNET_MULTILEVEL_LOOKUP", "0", EnvironmentVariableTarget.Process);
			Version version = engine.OSVersion.Version;
			// For example, version 6.1 passes (6 ≤ 6 and 1 ≤ 2), 6.3 fails on the minor part and
			// 10.0 fails on the major part, so only the older versions get the standalone GC name
			// and W^X disabled.
			if (version.Major <= 6 && version.Minor <= 2)
			{
				Environment.SetEnvironmentVariable("DOTNET_GCName", "clrgc.dll", EnvironmentVariableTarget.Process);
				Environment.SetEnvironmentVariable("DOTNET_EnableWriteXorExecute", "0", EnvironmentVariableTarget.Process);
			}
		}

		public Version GetPluginVersion(string pluginName)
		{
			log.InfoFormat("Attempting to load version for {0}", pluginName);
			string pluginFolder = Path.Combine(_engineInternal.PluginFolder, pluginName);
			// Cleanup runs before the search, so the version is read from the folder as it stands
			// after any interrupted install or update has been handled.
			PluginCleanup.CleanupInterruptedPluginInstallOrUpdate(pluginFolder, pluginName);
			string assemblyPath = FindAssembly(pluginFolder);
			if (!string.IsNullOrEmpty(assemblyPath) && File.Exists(assemblyPath))
			{
				try
				{
					new FileVerifier().SOLSALIXVerify(assemblyPath);
					// GetAssemblyName reads the version from metadata without loading the assembly
					// into this domain; a missing, unverified or unreadable assembly yields null.
					return AssemblyName.GetAssemblyName(assemblyPath).Version;
				}
				catch (Exception exception)
				{
					log.Error(string.Format("Could not verify assembly: {0}", assemblyPath), exception);
				}
			}
			return null;
		}

		public int LoadPluginAsProcess(string pluginAbsolutePath)
		{
			log.Debug("Loading plugin '" + pluginAbsolutePath + "' as external process.");
			try
			{
				// Each step is null-propagated. If modules are missing, no RuntimeModule is
				// registered, or IsValid is false, the nullable ends up false and the method
				// returns 0 instead of a process id.
				IEnumerable<IEAModule> values = _engineInternal?.ModulesManager?.Modules?.Values;
				if (!((values != null) ? (values.FirstOrDefault((IEAModule x) => x.GetType() == typeof(RuntimeModule)) as RuntimeModule)?.IsValid() : null).GetValueOrDefault())
				{
					log.Info(pluginAbsolutePath + " cannot be started, because runtime is missing or invalid... waiting for a valid runtime");
					return 0;
				}
				AppDomain currentDomain = AppDomain.CurrentDomain;
				string pluginHostPath = Path.Combine(currentDomain.BaseDirectory, "EAPluginHost.exe");
				if (File.Exists(pluginHostPath))
				{
					// For example: -plugin="C:\P\EDRPlugin.dll" -loglevel=DEBUG. The path is
					// quoted so spaces survive, and the level mirrors this engine's file appender.
					string arguments = "-plugin=\"" + pluginAbsolutePath + "\" -loglevel=" + GetLogLevel();
					if (!CreateProcessWithSamePPL(pluginHostPath, arguments, MbCutCreateProcessFlags.HiddenWindow, out var processInformation))
					{
						log.Error($"Unable to launch plugin host process: {pluginHostPath} {arguments}. Error {Marshal.GetLastWin32Error()}");
					}
					// A failed launch is only logged and does not throw; the process id from the
					// out structure is returned either way.
					return processInformation.dwProcessId;
				}
				// The catch below logs and rethrows, so callers see this FileNotFoundException
				// when the host executable is missing.
				throw new FileNotFoundException("Failed to load plugin as process: " + pluginAbsolutePath + " because " + pluginHostPath + " is missing.");
			}
			catch (Exception exception)
			{
				log.Error("Failed to load plugin as process: " + pluginAbsolutePath, exception);
				throw;
			}
		}

		/// <summary>
		/// Starts the plugin's host process and connects to it over the pipe named after the
		/// plugin's package id.
		/// </summary>
		public IHostPluginData LoadHostPlugin(string pluginFolderName, string productName, string clientAbsolutePath)
		{
			// The dictionary indexer throws KeyNotFoundException for a file name that has no map
			// entry, before any process is started; for example ...\EDRPlugin.dll gives
			// epa.win.plugin.edr.
			string packageId = ProductPackageMap[Path.GetFileName(clientAbsolutePath)];
			int processId = LoadPluginAsProcess(clientAbsolutePath);
			string namedPipe = Path.GetFileNameWithoutExtension(clientAbsolutePath);
			GrpcInterceptor interceptor = new GrpcInterceptor(packageId);
			// The "." server name means the local machine. Every call made through the resulting
			// invoker passes through the interceptor built from the same package id.
			NamedPipeChannel channel = new NamedPipeChannel(".", packageId);
			Grpc.Core.CallInvoker invoker = CallInvokerExtensions.Intercept(channel, interceptor);
			Draberia.EA.Rpc.IEAPlugin.IEAPluginClient client = new Draberia.EA.Rpc.IEAPlugin.IEAPluginClient(invoker);
			int tries = 0;
			bool ready;
			// The host signals readiness through a named semaphore whose name is the client file
			// name without extension. It is polled once a second for up to 30 seconds.
			while (!(ready = IsPluginHostReady(namedPipe, client)))
			{
				if (tries >= 30)
				{
					log.Info("Plugin " + packageId + " did not signal the Engine that it is initialized.");
					break;
				}
				Thread.Sleep(1000);
				tries++;
			}
			// The data is returned even when readiness never arrived; ready records that outcome.
			// The process id may be 0 when LoadPluginAsProcess found no valid runtime.
			return new HostPluginData(packageId, pluginFolderName, productName, clientAbsolutePath, processId, invoker, ready);
		}

		/// <summary>
		/// Named semaphores do not reach across processes on Mono, so there the host counts as
		/// ready once its pipe answers.
		/// </summary>
		private static bool IsPluginHostReady(string namedPipe, Draberia.EA.Rpc.IEAPlugin.IEAPluginClient client)
		{
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				// TryOpenExisting returns false rather than throwing when no semaphore of that
				// name exists yet.
				return Semaphore.TryOpenExisting(namedPipe, out var _);
			}
			try
			{
				// Any answer within one second counts as ready; a deadline expiry or pipe error
				// throws into the catch and reports false, and the caller retries.
				client.GetName(new Empty(), deadline: DateTime.UtcNow.AddSeconds(1));
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public IEAPlugin LoadPlugin(string pluginName)
		{
			string pluginFolder = Path.Combine(_engineInternal.PluginFolder, pluginName);
			// A missing folder returns null before any AppDomain is created.
			if (!Directory.Exists(pluginFolder))
			{
				string message = $"Plugin folder does not exist. {pluginFolder}";
				log.Warn(message);
				return null;
			}
			IEAPlugin plugin = null;
			// Loading a name that is already present unloads its old domain first, so each name
			// maps to at most one live domain.
			if (domains.ContainsKey(pluginName))
			{
				UnloadPlugin(pluginName);
			}
			lock (domains)
			{
				// Semicolon-separated probing paths: the Engine subfolder first, then the plugin's
				// own folder.
				string privateBinPath = $"Engine;{pluginFolder}";
				log.InfoFormat("Plugin {0} PrivateBinPath: {1}", pluginName, privateBinPath);
				// The new domain reuses the engine's evidence, application base and configuration
				// file; MultiDomainHost lets strong-named assemblies be shared across domains.
				AppDomain appDomain = AppDomain.CreateDomain(pluginName, AppDomain.CurrentDomain.Evidence, new AppDomainSetup
				{
					ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
					ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile,
					LoaderOptimization = LoaderOptimization.MultiDomainHost,
					PrivateBinPath = privateBinPath
				});
				appDomain.AssemblyResolve += Ad_AssemblyResolve;
				appDomain.UnhandledException += Ad_UnhandledException;
				PluginData pluginData = new PluginData();
				pluginData.AppDomain = appDomain;
				string assemblyPath = FindAssembly(pluginFolder);
				// The new AppDomain is unloaded when no assembly is found, and nothing is
				// added to domains, so the caller gets null.
				if (string.IsNullOrEmpty(assemblyPath))
				{
					log.WarnFormat("Could not locate valid plugin assembly for {0}", pluginName);
					AppDomain.Unload(appDomain);
					return null;
				}
				try
				{
					// The loader is created inside the new domain and returned as a proxy. The
					// dictionary entry is stored only after GetInstance succeeds.
					if ((IEAPluginLoader)appDomain.CreateInstanceFromAndUnwrap(assemblyPath, "EAPluginLoader.PluginLoader") is IEAPluginLoader pluginLoader)
					{
						plugin = pluginLoader.GetInstance();
						pluginData.Plugin = plugin;
						domains[pluginName] = pluginData;
					}
					else
					{
						string message = $"Error creating PluginLoader from name:{pluginName} file:{assemblyPath}";
						log.Warn(message);
						throw new ConfigurationErrorsException(message);
					}
				}
				catch (Exception)
				{
					// Any failure, including the ConfigurationErrorsException above, unloads the
					// new domain before rethrowing, so a failed load leaves neither a domain nor
					// an entry.
					AppDomain.Unload(appDomain);
					throw;
				}
			}
			return plugin;
		}

		/// <summary>
		/// Logs an exception that went unhandled in a plugin domain, tagged with that domain's
		/// friendly name, which LoadPlugin sets to the plugin name.
		/// </summary>
		private void Ad_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			string domainName = string.Empty;
			AppDomain appDomain = sender as AppDomain;
			if (appDomain != null)
			{
				domainName = appDomain.FriendlyName;
			}
			Exception ex = (Exception)e.ExceptionObject;
			log.Error("Ad_UnhandledException: " + domainName + " " + ex.Message, ex);
		}

		/// <summary>
		/// Only logs the failure; returning null leaves the resolution to fail as it would without
		/// the handler.
		/// </summary>
		private Assembly Ad_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			log.Warn("Ad_AssemblyResolve could not resolve: " + args.Name + " " + args.RequestingAssembly?.FullName);
			return null;
		}

		public IEAPlugin GetPluginByName(string name)
		{
			IEAPlugin result = null;
			lock (domains)
			{
				// Matches on each plugin's own Name, which can differ from the folder-name key
				// used by GetPlugin; the first match wins.
				result = domains.Values.Where((PluginData p) => p.Plugin.Name == name).Select((PluginData p) => p.Plugin).FirstOrDefault();
			}
			return result;
		}

		public IEAPlugin GetPlugin(string productName)
		{
			IEAPlugin result = null;
			lock (domains)
			{
				if (domains.ContainsKey(productName))
				{
					result = domains[productName].Plugin;
				}
			}
			return result;
		}

		/// <summary>
		/// The order is stop, then uninstall or cleanup, then unload the domain, then delete files.
		/// Stop and cleanup failures are logged and the remaining steps still run.
		/// </summary>
		private void UninstallPlugin(string pluginName)
		{
			IEAPlugin plugin = GetPlugin(pluginName);
			if (plugin == null)
			{
				return;
			}
			log.InfoFormat("Start UninstallPlugin {0} ", pluginName);
			log.DebugFormat("StopPlugin -- {0}", pluginName);
			try
			{
				plugin.Stop();
			}
			catch (Exception exception)
			{
				log.Warn("Could not stop plugin: " + pluginName + ".", exception);
			}
			// When TryExecute reports false, the plugin's own UninstallCleanup runs instead, and
			// any exception from it is logged rather than thrown.
			if (!InterfaceWrapper.TryExecute<IUninstallPlugin>(plugin, log, delegate(IUninstallPlugin unplug)
			{
				log.DebugFormat("Supports IUninstallPlugin -- {0}", pluginName);
				unplug.UninstallPlugin(_engineInternal);
			}))
			{
				log.DebugFormat("UninstallCleanup -- {0}", pluginName);
				try
				{
					plugin.UninstallCleanup();
				}
				catch (Exception exception2)
				{
					log.Warn("Could not uninstall cleanup plugin: " + pluginName + ".", exception2);
				}
			}
			log.DebugFormat("UnloadPlugin -- {0}", pluginName);
			UnloadPlugin(pluginName);
			log.InfoFormat("Finished UninstallPlugin {0} ", pluginName);
			// Files are deleted only after UnloadPlugin, so assemblies the domain loaded from the
			// folder no longer hold their files. The directories themselves are left in place.
			string pluginFolder = Path.Combine(_engineInternal.PluginFolder, pluginName);
			DirectoryInfo directoryInfo = new DirectoryInfo(pluginFolder);
			List<string> list = directoryInfo.EnumerateFiles("*", SearchOption.AllDirectories).Select((FileInfo f) => f.FullName).ToList();
			list.ForEach(delegate(string f)
			{
				SafeFileDelete(f, 3);
			});
		}

		public void UnloadPlugin(string name)
		{
			AppDomain appDomain = null;
			lock (domains)
			{
				// The entry is removed inside the lock and the unload happens outside it, so
				// lookups are not blocked while a slow unload runs.
				if (domains.ContainsKey(name))
				{
					appDomain = domains[name].AppDomain;
					domains.Remove(name);
				}
			}
			if (appDomain != null)
			{
				log.InfoFormat("Begin unloading domain {0}", name);
				// Handlers are detached before the unload so this factory no longer receives
				// events from the dying domain.
				appDomain.UnhandledException -= Ad_UnhandledException;
				appDomain.AssemblyResolve -= Ad_AssemblyResolve;
				try
				{
					AppDomain.Unload(appDomain);
				}
				catch (Exception exception)
				{
					log.Debug("Could not unload domain " + name, exception);
				}
				finally
				{
					appDomain = null;
				}
				log.DebugFormat("Finished unloading domain {0}", name);
			}
		}

		public async Task UnloadPlugins()
		{
			if (domains == null)
			{
				log.Info("No plugin domains to unload");
				return;
			}
			List<KeyValuePair<string, PluginData>> localDomains;
			lock (domains)
			{
				// The snapshot lets the Stop calls below run without holding the lock.
				localDomains = domains.ToList();
			}
			if (localDomains.Any())
			{
				// Creates one Stop task per domain, all running concurrently; each task reports
				// true only when Stop returns without throwing.
				Dictionary<string, Task<bool>> stopTasks = localDomains.ToDictionary((KeyValuePair<string, PluginData> d) => d.Key, (KeyValuePair<string, PluginData> d) => TaskSupport.Run(delegate
				{
					string domainName = d.Value?.AppDomain.FriendlyName ?? d.Key;
					try
					{
						log.Info("Stop called for " + domainName);
						d.Value?.Plugin?.Stop();
						log.Info("Stop completed for " + domainName);
						return true;
					}
					catch (Exception exception)
					{
						log.Warn("UnloadPlugins: Error stopping " + domainName + " plugin.", exception);
					}
					return false;
				}));
				try
				{
					// Waits at most two minutes in total; tasks still running after that are not
					// awaited further.
					await TaskSupport.WhenAll(from d in stopTasks
						select d.Value, new TimeSpan(0, 2, 0));
					foreach (KeyValuePair<string, Task<bool>> item in stopTasks)
					{
						bool stopped = false;
						// A task that has not completed by now counts as not stopped, and reading
						// Result only on completed tasks keeps this loop from blocking.
						if (item.Value.IsCompleted)
						{
							stopped = item.Value.Result;
						}
						if (!stopped)
						{
							log.Error("Could not stop plugin " + item.Key + " in time");
						}
					}
				}
				catch (Exception exception)
				{
					log.Error("An exception occurred stopping the plugin", exception);
				}
				Exception lastException = null;
				// Every domain is unloaded whether or not its Stop succeeded. Failures are logged
				// so all unloads are attempted, and only the last exception is rethrown
				// afterwards.
				localDomains.ForEach(delegate(KeyValuePair<string, PluginData> pair)
				{
					try
					{
						AppDomain.Unload(pair.Value.AppDomain);
					}
					catch (Exception ex)
					{
						lastException = ex;
						log.Error("An exception occurred unloading the plugin, " + pair.Key + " appdomain", ex);
					}
				});
				if (lastException != null)
				{
					throw lastException;
				}
			}
		}

		public void PluginUnloading(string name)
		{
			log.InfoFormat("Plugin Unloading {0}", name);
			lock (domains)
			{
				// Only the dictionary entry is dropped; the AppDomain itself is not unloaded here.
				if (domains.ContainsKey(name))
				{
					domains.Remove(name);
					log.InfoFormat("Domain removed for {0}", name);
				}
				else
				{
					log.InfoFormat("No domain matching {0}", name);
				}
			}
		}

		public List<KeyValuePair<string, PluginData>> GetPlugins()
		{
			lock (domains)
			{
				// The list is copied under the lock, so callers can iterate it while other threads
				// change the dictionary.
				return domains.ToList();
			}
		}

		public void UninstallPlugins()
		{
			List<KeyValuePair<string, PluginData>> list;
			lock (domains)
			{
				list = domains.ToList();
			}
			list.ForEach(delegate(KeyValuePair<string, PluginData> pair)
			{
				log.DebugFormat("Start UninstallPlugin = '{0}'", pair.Key);
				UninstallPlugin(pair.Key);
				log.DebugFormat("Finish UninstallPlugin = '{0}'", pair.Key);
			});
			IPolicyHandler policyHandler = _engineInternal?.PolicyHandler;
			if (policyHandler != null)
			{
				// Walks the shared host list backwards and clears it afterwards, so each host
				// plugin gets one uninstall call.
				for (int index = policyHandler.HostPlugins.Count - 1; index >= 0; index--)
				{
					IHostPluginData hostPluginData = policyHandler.HostPlugins[index];
					UninstallNewPlugin(hostPluginData.PluginClient, hostPluginData.PluginName, hostPluginData.PluginFolderName, hostPluginData.PipeServerExists);
				}
				policyHandler.HostPlugins?.Clear();
			}
		}

		public void UninstallNewPlugin(Draberia.EA.Rpc.IEAPlugin.IEAPluginClient pluginClient, string pluginName, string pluginFolderName, bool pipeExists)
		{
			// The RPC calls are made only when a pipe server exists. Each call has its own try, so
			// a failing Stop still lets UninstallCleanup and Exit run, and Exit errors are
			// ignored. File deletion below happens either way.
			if (pipeExists)
			{
				try
				{
					log.Info("Stop plugin " + pluginName);
					pluginClient.Stop(new Empty());
				}
				catch (Exception exception)
				{
					log.Error("Error while stopping plugin " + pluginFolderName, exception);
				}
				try
				{
					log.Info("Uninstalling plugin " + pluginName);
					pluginClient.UninstallCleanup(new Empty());
				}
				catch (Exception exception2)
				{
					log.Error("Error while uninstalling plugin " + pluginFolderName, exception2);
				}
				try
				{
					log.Info("Exiting plugin " + pluginName);
					pluginClient.Exit(new Empty());
				}
				catch (Exception)
				{
				}
			}
			string pluginFolder = Path.Combine(_engineInternal.PluginFolder, pluginFolderName);
			DirectoryInfo directoryInfo = new DirectoryInfo(pluginFolder);
			List<string> list = directoryInfo.EnumerateFiles("*", SearchOption.AllDirectories).Select((FileInfo f) => f.FullName).ToList();
			list.ForEach(delegate(string f)
			{
				SafeFileDelete(f, 3);
			});
		}

		public IEnumerable<string> UninstallPluginsExceptFor(IEnumerable<string> pluginsToKeep)
		{
			DirectoryInfo directoryInfo = new DirectoryInfo(_engineInternal.PluginFolder);
			// Counts only folders with at least one file directly inside, and Except compares
			// names case-sensitively. Example: folders EDR, SIEM and an empty Tmp with keep {EDR}
			// leave SIEM alone to uninstall.
			IEnumerable<string> foldersToUninstall = directoryInfo.GetDirectories().Where((DirectoryInfo d) => d.GetFiles().Any()).Select((DirectoryInfo s) => s.Name).Except(pluginsToKeep);
			foreach (string pluginFolderName in foldersToUninstall)
			{
				string clientAbsolutePath;
				// Host-style plugins are uninstalled on a background task that is not awaited, so
				// this method can return before they finish, and their names are not in the
				// result.
				if (_engineInternal.IsNewPlugin(pluginFolderName, out var _, out clientAbsolutePath))
				{
					Task.Run(delegate
					{
						// The running host plugin is found by client path; if it is found, it is
						// removed from the shared list after its uninstall.
						IHostPluginData hostPluginData = _engineInternal.PolicyHandler?.HostPlugins.FirstOrDefault((IHostPluginData x) => x.ClientAbsolutePath == clientAbsolutePath);
						if (hostPluginData != null)
						{
							log.Info(pluginFolderName + " found in host plugin data.");
							UninstallNewPlugin(hostPluginData.PluginClient, hostPluginData.PluginName, hostPluginData.PluginFolderName, hostPluginData.PipeServerExists);
							_engineInternal.PolicyHandler.HostPlugins.Remove(hostPluginData);
						}
						else
						{
							log.Info(pluginFolderName + " not found in host plugin data.");
							try
							{
								string fileName = Path.GetFileName(clientAbsolutePath);
								string packageId = ProductPackageMap[fileName];
								// After the 30 s wait for the host the uninstall calls go ahead anyway.
								UninstallNewPlugin(LoadHostPlugin(pluginFolderName, null, clientAbsolutePath).PluginClient, packageId, pluginFolderName, pipeExists: true);
							}
							catch (Exception exception)
							{
								log.Error("Could not uninstall plugin: " + pluginFolderName, exception);
							}
						}
					});
				}
				else if (GetPlugin(pluginFolderName) == null)
				{
					LoadPlugin(pluginFolderName);
				}
			}
			List<string> uninstalledNames = new List<string>();
			List<KeyValuePair<string, PluginData>> loadedDomains;
			lock (domains)
			{
				loadedDomains = domains.ToList();
			}
			bool errorUnloading = false;
			// Every loaded domain whose key is not kept is uninstalled, including ones loaded just
			// above. Its Plugin.Name is recorded before the attempt, so a failed uninstall is
			// still listed. A single RestartNeededException is thrown after all attempts have been
			// made.
			loadedDomains.ForEach(delegate(KeyValuePair<string, PluginData> pair)
			{
				if (!pluginsToKeep.Contains(pair.Key))
				{
					uninstalledNames.Add(pair.Value.Plugin.Name);
					try
					{
						UninstallPlugin(pair.Key);
					}
					catch (Exception exception2)
					{
						log.Info("Could not unload " + pair.Key, exception2);
						errorUnloading = true;
					}
				}
			});
			if (errorUnloading)
			{
				throw new RestartNeededException("Could not uninstall plugins");
			}
			return uninstalledNames;
		}

		private string FindAssembly(string folderPath)
		{
			try
			{
				// The first known name that exists and passes verification is returned; unverified
				// files are logged and skipped.
				foreach (string path in KnownAssemblies)
				{
					string assemblyPath = Path.Combine(folderPath, path);
					if (File.Exists(assemblyPath))
					{
						try
						{
							new FileVerifier().SOLSALIXVerify(assemblyPath);
						}
						catch (Exception ex)
						{
							log.InfoFormat("skipping unverified assembly : {0} : {1}", assemblyPath, ex);
							continue;
						}
						return assemblyPath;
					}
				}
				// The fallback scans only the folder's top-level DLLs, in the order the file
				// system returns them.
				FileSystemInfo[] fileSystemInfos = new DirectoryInfo(folderPath).GetFileSystemInfos("*.dll");
				foreach (FileSystemInfo fileSystemInfo in fileSystemInfos)
				{
					try
					{
						new FileVerifier().SOLSALIXVerify(fileSystemInfo.FullName);
					}
					catch (Exception ex2)
					{
						log.InfoFormat("skipping unverified assembly : {0} : {1}", fileSystemInfo.FullName, ex2);
						continue;
					}
					// A reflection-only load inspects types without running plugin code.
					// References are loaded so GetTypes can resolve them; one that cannot be found
					// throws out of the whole search, which then returns null.
					Assembly assembly = Assembly.ReflectionOnlyLoadFrom(fileSystemInfo.FullName);
					AssemblyName[] referencedAssemblies = assembly.GetReferencedAssemblies();
					foreach (AssemblyName assemblyName in referencedAssemblies)
					{
						_ = Assembly.ReflectionOnlyLoad(assemblyName.FullName);
					}
					// The match is made on the interface name alone, so any type implementing an
					// interface called IEAPluginLoader qualifies.
					if (assembly.GetTypes().Any((System.Type t) => t.GetInterface("IEAPluginLoader") != null))
					{
						return fileSystemInfo.FullName;
					}
				}
			}
			catch (BadImageFormatException innerException)
			{
				log.Warn("FindAssembly - Loaded bad image while finding assembly info.", innerException);
			}
			catch (Exception exception)
			{
				log.Warn("FindAssembly - General failure while finding assembly info.", exception);
			}
			return null;
		}

		internal static void SafeFileDelete(string fileName, int recurseLimit)
		{
			try
			{
				// Each level of recursion lowers the limit by one, and the callers here start it
				// at 3.
				if (recurseLimit <= 0)
				{
					log.Warn("SafeFileDelete - recursion limit reached - begin unwinding");
					return;
				}
				if (File.Exists(fileName))
				{
					try
					{
						File.Delete(fileName);
						log.Debug("SafeDeleted file " + fileName + " ");
					}
					catch (Exception)
					{
						// Example with limit 3: a locked a.dll whose a.dll.old exists first
						// deletes a.dll.old at limit 2, then renames a.dll to a.dll.old. A locked
						// a.dll.old in turn clears a.dll.old.old at limit 1.
						string oldFileName = fileName + ".old";
						if (File.Exists(oldFileName))
						{
							SafeFileDelete(oldFileName, --recurseLimit);
						}
						// File.Move throws when the target still exists, for example after the
						// limit stopped the chain; the outer catch logs that and rethrows.
						File.Move(fileName, oldFileName);
						log.Debug("Renamed " + fileName + " to " + oldFileName);
					}
				}
			}
			catch (Exception)
			{
				log.Info("Failed SafeDeleting " + fileName);
				throw;
			}
		}

		private string GetLogLevel()
		{
			IAppender[] appenders = LogManager.GetRepository().GetAppenders();
			// Only the first appender is checked, and its threshold name (for example DEBUG) is
			// used only if it is a RollingFileAppender; otherwise the level is "info".
			if (appenders != null && appenders.Length != 0 && appenders[0] is RollingFileAppender rollingFileAppender)
			{
				return rollingFileAppender.Threshold.Name;
			}
			return "info";
		}

		public RebootReasons UpdateRebootReasons(string name, RebootReasons rebootReasons)
		{
			AppSettingsConfiguration instance = AppSettingsConfiguration.Instance;
			// Three names identify the asset plugin: the product name, the plugin name, and the
			// package id of KnownAssemblies[0], epa.win.plugin.assetmanager. Any other name passes
			// through unchanged.
			if (name == AssetManagerProductName || name == AssetManagerPluginName || name == ProductPackageMap[KnownAssemblies[0]])
			{
				if (rebootReasons == RebootReasons.NoReboot)
				{
					// NoReboot clears both timestamps, so the next pending reason starts a fresh
					// 24-hour window.
					_engineInternal.DeleteRegistryKey(Registry.LocalMachine, "SOFTWARE\\Draberia\\EPA", "AssetRebootReasonsFirstSeen");
					_engineInternal.DeleteRegistryKey(Registry.LocalMachine, "SOFTWARE\\Draberia\\EPA", "AssetRebootRequiredEventLastSeen");
					return rebootReasons;
				}
				// Tests bit 0x20 (value 32) or BIOSRestart; reasons with neither bit are returned
				// unchanged.
				bool pendingReboot = ((uint)rebootReasons & 0x20u) == 32;
				bool biosRestart = (rebootReasons & RebootReasons.BIOSRestart) == RebootReasons.BIOSRestart;
				if (pendingReboot || biosRestart)
				{
					string firstSeen = instance.Get("AssetRebootReasonsFirstSeen");
					// The first sighting only records the time and returns the reasons unchanged,
					// as does an unparseable stored value.
					if (string.IsNullOrWhiteSpace(firstSeen))
					{
						instance.Set("AssetRebootReasonsFirstSeen", DateTime.Now.ToString());
					}
					else if (DateTime.TryParse(firstSeen, out var firstSeenTime))
					{
						// Example: first seen at 09:00 and checked 25 hours later gives 25 ≥ 24,
						// so the reasons are suppressed; a check 23 hours later returns them
						// unchanged.
						double hoursSinceFirstSeen = (DateTime.Now - firstSeenTime).TotalHours;
						if (hoursSinceFirstSeen >= 24.0)
						{
							// The event is posted at most once per 24 hours, tracked by its own
							// timestamp. Past the threshold the result is NoReboot whether or not
							// an event was posted, even when the last-seen value cannot be parsed.
							string lastSeen = instance.Get("AssetRebootRequiredEventLastSeen");
							if (string.IsNullOrWhiteSpace(lastSeen))
							{
								instance.Set("AssetRebootRequiredEventLastSeen", DateTime.Now.ToString());
								_engineInternal.InternalPostRebootRequiredEvent(RebootReasons.NoReboot);
							}
							else if (DateTime.TryParse(lastSeen, out var lastSeenTime))
							{
								double hoursSinceLastSeen = (DateTime.Now - lastSeenTime).TotalHours;
								if (hoursSinceLastSeen >= 24.0)
								{
									instance.Set("AssetRebootRequiredEventLastSeen", DateTime.Now.ToString());
									_engineInternal.InternalPostRebootRequiredEvent(RebootReasons.NoReboot);
								}
							}
							log.Debug("Reset reboot reasons to no reboot");
							return RebootReasons.NoReboot;
						}
					}
				}
			}
			return rebootReasons;
		}

		/// <summary>
		/// SetLastError = true lets Marshal.GetLastWin32Error read the native failure code after a
		/// failed launch.
		/// </summary>
		[DllImport("mbcut.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi, SetLastError = true)]
		private static extern bool CreateProcessWithSamePPL(string binaryPath, string arguments, MbCutCreateProcessFlags flags, out PROCESS_INFORMATION processInformation);

		static PluginFactory()
		{
			log = LogManager.GetLogger("PluginFactory");
			// The array holds 14 names, and the map below holds 12: EAMBBRPlugin.dll and
			// DeviceDiscoveryPlugin.dll have no entry, so a ProductPackageMap lookup for either
			// throws KeyNotFoundException.
			KnownAssemblies = new string[14]
			{
				"EAAssetMgmtPlugin.dll", "EAIRPlugin.dll", "EAMBAMPlugin.dll", "EAMBBRPlugin.dll", "EDRPlugin.dll", "SIEMPlugin.dll", "ARSPlugin.dll", "WFCPlugin.dll", "BFPPlugin.dll", "DNSFilterPlugin.dll",
				"DeviceDiscoveryPlugin.dll", "NetDiscoveryPlugin.dll", "EABGPlugin.dll", "EAEventLogCollectorPlugin.dll"
			};
			ProductPackageMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
			{
				{
					"EAAssetMgmtPlugin.dll",
					"epa.win.plugin.assetmanager"
				},
				{
					"EAIRPlugin.dll",
					"epa.win.plugin.mbir"
				},
				{
					"EAMBAMPlugin.dll",
					"epa.win.plugin.solsalix"
				},
				{
					"EDRPlugin.dll",
					"epa.win.plugin.edr"
				},
				{
					"SIEMPlugin.dll",
					"epa.win.plugin.siem"
				},
				{
					"ARSPlugin.dll",
					"epa.win.plugin.ars"
				},
				{
					"WFCPlugin.dll",
					"epa.win.plugin.wfc"
				},
				{
					"BFPPlugin.dll",
					"epa.win.plugin.bfp"
				},
				{
					"DNSFilterPlugin.dll",
					"epa.win.plugin.dnsfilter"
				},
				{
					"NetDiscoveryPlugin.dll",
					"epa.win.plugin.netdiscovery"
				},
				{
					"EABGPlugin.dll",
					"epa.win.plugin.bg"
				},
				{
					"EAEventLogCollectorPlugin.dll",
					"epa.win.plugin.eventlogcollector"
				}
			};
		}
	}
}
