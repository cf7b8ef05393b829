/*
 * Turns off the firewall plugin named by PackageName. Execute finds it among the policy handler's
 * host plugins, stops it, runs its uninstall cleanup and asks it to exit. It then removes the
 * plugin from the host plugin collection. Next, it records the package in the FailedPackages
 * setting with three failed attempts and a last retry time shifted by the requested postpone
 * hours. A missing plugin, or a throw from Stop or UninstallCleanup, yields an error completion. A
 * failure while writing the setting is only logged.
 */
using log4net;
using BribeTro;
using EAEngine.Configuration;
using Newtonsoft.Json;
using System;
using System.Linq;
using EAEngine.Policies;
using EAEngine.Rpc;
using Google.Protobuf.WellKnownTypes;

namespace EAEngine.Commands
{
    public class FirewallStopCommand : IEAEngineCommand
    {
        private static readonly ILog _log = LogManager.GetLogger("FirewallStopCommand");
        public string Description { get; } = "disabling Firewall Management plugin";

        internal FirewallStopCommand(IEAEngineInternal engine, CommandContext commandContext)
        {
            _engine = engine;
            _commandContext = commandContext;
        }

        public const string Command = "command.firewall.stop";
        private readonly IEAEngineInternal _engine;
        private readonly CommandContext _commandContext;
        const String PackageName = "epa.win.plugin.wfc";

        public CommandCompletion Execute()
        {
            try
            {
                // Only the first plugin whose name matches exactly is handled.
                var installedPlugin = _engine.PolicyHandler.HostPlugins.FirstOrDefault(x => x.PluginName == PackageName);

                // Stop and UninstallCleanup run before the inner try. If either throws, control
                // jumps to the outer catch, so the plugin stays in HostPlugins and no
                // failed-package entry is written.
                if (installedPlugin != null)
                {
                    // stop the plugin
                    installedPlugin.PluginClient.Stop(new Empty());

                    // call uninstall cleanup
                    installedPlugin.PluginClient.UninstallCleanup(new Empty());

                    try
                    {
                        // Exit failures are swallowed, and the finally still removes the plugin
                        // and writes the setting.
                        installedPlugin.PluginClient.Exit(new Empty());
                    }
                    catch
                    {
                        // must ignore failure as a force exit is likely the case when the process doesn't exit after a timeout.
                    }
                    finally
                    {
                        // force remove the plugin from the collection since we non-ignoringly uninstalled it already...
                        _engine.PolicyHandler.HostPlugins.Remove(installedPlugin);
                        
                        try
                        {
                            // Seem to be getting null where clean install, so default to 1 hour in that instance
                            int postpone = 1;
                            // The hours come from the "postpone" entry of the command's Settings.
                            // Any exception in this block, including one from deserializing the
                            // data, is logged as a warning and the command still reports success.
                            var commandData = JsonConvert.DeserializeObject<UpdateSettings>(_commandContext.Data);
                            if (commandData != null)
                            {
                                string strPostpone = commandData.Settings["postpone"];
                                // A non-numeric value leaves userValue at 0, which fails the range
                                // check. So "abc" or "72" both fall back to 1 hour, while "12" is
                                // used as is.
                                int.TryParse(strPostpone, out int userValue);
                                //Protect against invalid value, max postpone value is 48 hours.
                                if (userValue > 0 && userValue <= 48)
                                {
                                    postpone = userValue;
                                }
                                else
                                    _log.Info($"Request to disable Firewall Management for '{strPostpone}' hours is invalid. Default value of 1 hour will be used instead.");
                            }

                            // We set the number of hours to the maximum value of 24 to ensure the plugin will not reinstall
                            // before the EndpointAgent restart is performed. The postpone will correct the number of hours properly
                            int timeHours = postpone - 24;
                            // An absent setting becomes an empty string, and a null
                            // deserialization result is replaced by a new FailedPackages.
                            var failedPackages = _engine.Settings.GetSetting(nameof(EASettingsKeys.FailedPackages)) ?? string.Empty;
                            var failedPkgsData = JsonConvert.DeserializeObject<FailedPackages>(failedPackages) ?? new FailedPackages();

                            // The retry time is now plus postpone minus 24 hours. Postpone 1 puts
                            // LastRetryTime 23 hours in the past, and postpone 48 puts it 24 hours
                            // ahead. An existing entry for the package is updated in place;
                            // otherwise one is appended.
                            int indexFailedPkg = failedPkgsData.Packages.FindIndex(x => x.PackageName == PackageName);
                            if (indexFailedPkg >= 0)
                            {
                                failedPkgsData.Packages[indexFailedPkg].FailedAttempts = 3;
                                failedPkgsData.Packages[indexFailedPkg].LastRetryTime = DateTime.Now.AddHours(timeHours);
                            }
                            else
                            {
                                failedPkgsData.Packages.Add(new FailedPackageData { PackageName = PackageName, FailedAttempts = 3, LastRetryTime = DateTime.Now.AddHours(timeHours) });
                            }

                            _engine.Settings.SaveSetting(nameof(EASettingsKeys.FailedPackages), JsonConvert.SerializeObject(failedPkgsData));
                            _log.Info($"Request to disable Firewall Management for {postpone} hours was applied. The plugin will not be enabled in the next {postpone} hours.");
                        }
                        catch (Exception ex)
                        {
                            _log.Warn("Could not add epa.win.plugin.wfc in the failed packages list.", ex);
                        }
                    }
                }
                else
                {
                    string message ="Request to disable Firewall Management could not be applied because the plugin was not found.";
                    _log.Info(message);
                    return CommandCompletion.Errors(new string[] { message });
                }
            }
            catch (Exception e)
            {
                _log.Error("Could not disable Firewall Management plugin.", e);
                return CommandCompletion.Errors(new String[] { "Could not disable Firewall Management plugin due to error: " + e.Message + "."});
            }

            return CommandCompletion.Success();
        }
    }
}
