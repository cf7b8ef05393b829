/*
 * Builds a snapshot of the engine's configuration and posts it as a GetEndpointConfigurationResult
 * through PostResultsToNebulaAsync. The snapshot holds identifiers, policy, token, log level and
 * proxy settings. Proxy details are filled in only when a proxy is enabled. A stored proxy
 * password is decrypted with the engine's Encryptor and re-encrypted with its IPCEncryptor before
 * being included. Any exception other than a password conversion failure ends as an error
 * completion.
 */
using EAEngine.Configuration;
using EAEngine.DataContract;
using EACommon.Utils;
using log4net;
using BribeTro;
using Newtonsoft.Json;
using System;

namespace EAEngine.Commands
{
    public class GetEndpointConfigurationCommand : IEAEngineCommand
    {
        private readonly IAppSettingsConfiguration _appSettings;
        private readonly CommandContext _commandContext;
        private readonly IEAEngineInternal _engine;
        public const string Command = "command.engine.getconfiguration";
        private static readonly ILog _log = LogManager.GetLogger("GetEndpointConfigurationCommand");

        public string Description { get; } = "getting endpoint configuration";


        internal GetEndpointConfigurationCommand(IEAEngineInternal engine, CommandContext commandContext,
            IAppSettingsConfiguration appSettings)
        {
            _commandContext = commandContext;
            _engine = engine;
            _appSettings = appSettings;
        }

        

        public CommandCompletion Execute()
        {
            _engine.NebulaEvent("event.command.start", _commandContext);
            try
            {
                // The engine is cast with as, so an engine without IEALoggingConfiguration makes
                // the LogLevel read below throw, which the outer catch reports. The log level is
                // sent as lowercase text.
                var configureAgent = _engine as IEALoggingConfiguration;
                var settingsProxy = _engine.ProxySettings;

                var result = new EndpointConfigurationResult
                {
                    LogLevel = configureAgent.LogLevel.ToString().ToLower(),
                    NebulaAccountId = _engine.AccountId,
                    NebulaEAVersion = _engine.EngineVersion,
                    //Populating EA Plugin Version with empty string as there is nothing that injects the file location for plugins/wfc when does just GetEndpointConfiguration task
                    NebulaEAPluginVersion = "",
                    NebulaGroupId = _engine.GroupId,
                    NebulaJWT = _engine.NebulaJWT,
                    NebulaMachineId = _engine.MachineId,
                    NebulaMachineName = _engine.MachineName,
                    NebulaPolicyETag = _engine.PolicyEtag,
                    NebulaPolicyId = _engine.PolicyId,
                    NebulaOrigin = ""
                };

                // A null ProxySettings counts as no proxy, leaving the server, port and credential
                // fields unset.
                result.UseProxy = settingsProxy?.Enabled ?? false;

                if (result.UseProxy)
                {
                    result.ProxyServer = settingsProxy.Server;
                    result.ProxyPort = settingsProxy.Port;
                    // Auth is reported when either a username or a password is present, so a
                    // password alone still marks the proxy as using auth.
                    result.ProxyUsesAuth = !string.IsNullOrEmpty(settingsProxy.Password) || !string.IsNullOrEmpty(settingsProxy.UserName);
                    if (result.ProxyUsesAuth.Value)
                    {
                        result.ProxyUsername = settingsProxy.UserName;
                        if (!string.IsNullOrEmpty(settingsProxy.Password))
                        {
                            try
                            {
                                // Converts from the stored encryption to the IPC encryption. If
                                // either step throws, the error is logged, ProxyPassword stays
                                // unset and the result is still posted.
                                result.ProxyPassword = _engine.IPCEncryptor.Encrypt(_engine.Encryptor.Decrypt(settingsProxy.Password));
                            }
                            catch(Exception e)
                            {
                                _log.Error($"Error converting proxy password to IPC format {e}");
                            }
                            
                        }
                    }
                }

                var resultType = ExtendedResultTypes.GetEndpointConfigurationResult;
                var resultData = JsonConvert.SerializeObject(result);

                _engine.PostResultsToNebulaAsync(_commandContext, resultType.ToResultType(), resultData);
                return CommandCompletion.Success();
            }
            catch (System.Exception e)
            {
                return CommandCompletion.Errors(
                    new String[] { "Unable to retrieve endpoint configuration due to error: " + e.Message + "."});
            }
        }
    }
}
