// Stand-in for EAPluginHost.exe, the process a plug-in of a newer SDK runs in (another product):
// started by the engine's PluginFactory.LoadPluginAsProcess as
// EAPluginHost.exe -plugin="<plug-in dll>" -loglevel=<level>. It loads the plug-in (the dll's
// IEAPlugin class), serves the engine's calls to it (IEAPlugin: name, versions, SDK versions,
// fetch results, stop, uninstall cleanup, exit; the extra-details notice) on the pipe named after the plug-in's package id,
// and hands the plug-in an IEAEngine whose calls go to the engine's gRPC server (EngineRPC) on the
// pipe "EAEngine". Readiness: the named semaphore the engine waits for on Windows; elsewhere the
// engine sees the pipe answer. It logs to <engine data folder>/Logs/EAPluginHost.<package id>.txt
// and ends on Exit, or when the process that started it (the engine) has ended.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BribeTro;
using Draberia.EA.Rpc;
using EAEngine.Rpc;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using GrpcDotNetNamedPipes;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using IEAPlugin = BribeTro.IEAPlugin;
using RpcEngine = Draberia.EA.Rpc.IEAEngine;
using RpcPlugin = Draberia.EA.Rpc.IEAPlugin;

namespace EAPluginHost
{
    public static class Program
    {
        /// <summary>The pipe of the engine's gRPC server (EAEngine.Rpc.EngineRpcServer.PipeName).</summary>
        public const string EnginePipe = EngineRpcServer.PipeName;

        private static readonly ILog log = LogManager.GetLogger("EAPluginHost");

        public static int Main(string[] args)
        {
            var pluginPath = Argument(args, "-plugin=");
            var packageId = EAEngine.PluginFactory.ProductPackageMap[Path.GetFileName(pluginPath)];
            var engineClient = new RpcEngine.IEAEngineClient(new NamedPipeChannel(".", EnginePipe));
            // The host logs beside the engine, in <data folder>/Logs/EAPluginHost.<package id>.txt.
            var appender = new FileAppender
            {
                File = Path.Combine(engineClient.GetFolders(new Empty()).DataFolder, "Logs", $"EAPluginHost.{packageId}.txt"),
                LockingModel = new FileAppender.MinimalLock(),
                Layout = new PatternLayout("%date [%thread] %-5level %logger %message%newline")
            };
            appender.ActivateOptions();
            BasicConfigurator.Configure(appender);
            var repository = (Hierarchy)LogManager.GetRepository();
            repository.Root.Level = repository.LevelMap[Argument(args, "-loglevel=") ?? "INFO"] ?? log4net.Core.Level.Info;

            var type = Assembly.LoadFrom(pluginPath).GetExportedTypes().First(t => typeof(IEAPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            var plugin = (IEAPlugin)Activator.CreateInstance(type);
            var engine = new EngineRelay(engineClient, packageId);
            var exit = new ManualResetEventSlim();
            var server = new NamedPipeServer(packageId);
            RpcPlugin.BindService(server.ServiceBinder, new PluginService(plugin, exit));
            Draberia.EA.Rpc.IExtraDetailsHandler.BindService(server.ServiceBinder, new ExtraDetailsService(plugin));

            var commands = plugin.Initialize(engine, "{}");
            log.Info($"{plugin.Name} {plugin.PluginVersion} initialised (commands: {string.Join(", ", commands ?? Enumerable.Empty<string>())})");
            server.Start();
            using (new Semaphore(0, 1, Path.GetFileNameWithoutExtension(pluginPath)))
            {
                log.Info($"Serving {plugin.Name} on pipe {packageId}");
                var parent = ParentProcessId();
                while (!exit.Wait(1000) && (parent == 0 || File.Exists($"/proc/{parent}/stat")))
                {
                }
            }
            log.Info($"{plugin.Name} host exits");
            server.Kill();
            return 0;
        }

        private static string Argument(string[] args, string name)
        {
            return args.Where(a => a.StartsWith(name, StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(name.Length).Trim('"')).FirstOrDefault();
        }

        /// <summary>
        /// The process that started this one, from /proc (0 where there is none to read).
        /// </summary>
        private static int ParentProcessId()
        {
            try
            {
                var stat = File.ReadAllText("/proc/self/stat");
                return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// The engine's calls to the hosted plug-in.
    /// </summary>
    internal class PluginService : RpcPlugin.IEAPluginBase
    {
        private readonly IEAPlugin plugin;
        private readonly ManualResetEventSlim exit;

        public PluginService(IEAPlugin plugin, ManualResetEventSlim exit)
        {
            this.plugin = plugin;
            this.exit = exit;
        }

        public override Task<StringValue> GetName(Empty request, ServerCallContext context) => Task.FromResult(new StringValue { Value = plugin.Name });

        public override Task<StringValue> GetPluginVersion(Empty request, ServerCallContext context) => Task.FromResult(new StringValue { Value = plugin.PluginVersion.ToString() });

        public override Task<SDKVersions> GetSDKVersions(Empty request, ServerCallContext context)
        {
            var versions = new SDKVersions();
            versions.Versions.AddRange(plugin.SDKVersions.Select(v => new KeyValueMessage { Key = v.Key, Value = v.Value }));
            return Task.FromResult(versions);
        }

        public override Task<Empty> NebulaFetchResults(FetchResponse request, ServerCallContext context)
        {
            plugin.NebulaFetchResults(request.Json, Guid.Parse(request.FetchId));
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> Stop(Empty request, ServerCallContext context)
        {
            plugin.Stop();
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> UninstallCleanup(Empty request, ServerCallContext context)
        {
            plugin.UninstallCleanup();
            return Task.FromResult(new Empty());
        }

        public override Task<Empty> Exit(Empty request, ServerCallContext context)
        {
            exit.Set();
            return Task.FromResult(new Empty());
        }
    }

    /// <summary>
    /// The engine's notice that the machine's account, group or policy changed, handed to a plug-in that takes it.
    /// </summary>
    internal class ExtraDetailsService : Draberia.EA.Rpc.IExtraDetailsHandler.IExtraDetailsHandlerBase
    {
        private readonly IEAPlugin plugin;

        public ExtraDetailsService(IEAPlugin plugin)
        {
            this.plugin = plugin;
        }

        public override Task<Empty> ExtraDetailsChanged(Empty request, ServerCallContext context)
        {
            (plugin as BribeTro.IExtraDetailsHandler)?.ExtraDetailsChanged();
            return Task.FromResult(new Empty());
        }
    }

    /// <summary>
    /// The engine as the hosted plug-in sees it: each call goes to the engine's gRPC server; what
    /// the server has no call for is not supported out of process.
    /// </summary>
    internal class EngineRelay : BribeTro.IEAEngine, IEAEngineSettingsStore
    {
        private readonly RpcEngine.IEAEngineClient engine;
        private readonly string packageId;

        public EngineRelay(RpcEngine.IEAEngineClient engine, string packageId)
        {
            this.engine = engine;
            this.packageId = packageId;
        }

        public string DataFolder => engine.GetFolders(new Empty()).DataFolder;

        public string RootFolder => engine.GetFolders(new Empty()).RootFolder;

        public string PluginFolder => engine.GetFolders(new Empty()).PluginFolder;

        public string MachineId => engine.GetMachineInfo(new Empty()).MachineId;

        public string NebulaMachineId => engine.GetMachineInfo(new Empty()).NebulaMachineId;

        public IEncryption Encryptor => throw new NotSupportedException("Encryptor out of process");

        public IMachine Machine => throw new NotSupportedException("Machine out of process");

        public BribeTro.SettingsProxy ProxySettings => throw new NotSupportedException("ProxySettings out of process");

        public ISafeAppConfigShared SafeAppConfigShared => throw new NotSupportedException("SafeAppConfigShared out of process");

        public void PostResultsToNebulaAsync(BribeTro.CommandContext context, BribeTro.ResultType type, string jsonResults)
        {
            engine.PostResultsToNebula(new NebulaResult { CommandContext = context.ToGrpcCommandContext(), ResultType = type.ToGrpcResultType(), Data = jsonResults });
        }

        public void PostToNebulaAsync(string url, string jsonResults) => throw new NotSupportedException("PostToNebulaAsync out of process");

        /// <summary>
        /// The engine knows a hosted plug-in by its package id; the answer comes back through
        /// NebulaFetchResults to the hosted plug-in.
        /// </summary>
        public Guid FetchFromNebula(string url, IEAPlugin toNotify)
        {
            return Guid.Parse(engine.FetchFromNebula(new FetchRequest { Url = url, PluginName = packageId }).Value);
        }

        public void PluginUnloading(string name) => throw new NotSupportedException("PluginUnloading out of process");

        public void NebulaEvent(string eventName, BribeTro.CommandContext context)
        {
            engine.NebulaEvent(new NebulaEventPayload { EventName = eventName, CommandContext = context.ToGrpcCommandContext() });
        }

        public void Download(string url, string file)
        {
            engine.Download(new DownloadRequest { Url = url, File = file });
        }

        public void Extract(string zipFile, string folder)
        {
            ZipFile.ExtractToDirectory(zipFile, folder);
        }

        /// <summary>
        /// A plug-in's settings are kept under its name, as the engine keeps those of the plug-ins in
        /// its AppDomains.
        /// </summary>
        public void Save(IEAPlugin owner, string key, string value)
        {
            engine.SettingsStoreSetValue(new KeyValueMessage { Key = owner == null ? key : owner.Name + "_" + key, Value = value });
        }

        public string Get(IEAPlugin owner, string key)
        {
            return engine.SettingsStoreGetValue(new StringValue { Value = owner == null ? key : owner.Name + "_" + key }).Value;
        }
    }
}
