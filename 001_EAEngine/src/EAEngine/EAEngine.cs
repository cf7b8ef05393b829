using System;
using System.Security.Principal;
using System.Threading;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.ServiceProcess;
using log4net;
using BribeTro;
using EAControllerDomain;
using NebulaExclusions;

using EAEngine.Boomerang;
using EAEngine.Configuration;
using EAEngine.Conditions;
using EAEngine.Scheduler;
using EAEngine.UserModules;
using Newtonsoft.Json;
using System.Threading.Tasks;
using EAEngine.Http;
using Quartz;
using Polly;
using EAEngine.Policies;
using System.Runtime.ExceptionServices;
using SystemInterface.IO;
using System.Linq;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;

namespace EAEngine
{
    /// <summary>
    /// The single implementation of <see cref="IEAEngineInternal"/>, <see cref="IEAEngineController"/> and <see cref="IEAEngine"/>
    /// </summary>
    internal partial class EAEngine : MarshalByRefObject, IEAEngineInternal, IEAEngine, ILicenseKeyContainer, IEAEngineHasExtraDetails, IEAEngineSchedulableMethods, IEAEngineControllerV8, IEAEngineControllerV7, IEAEngineControllerV6, IEAEngineControllerV5, IEAEngineControllerV4, IEAEngineControllerV3, IEAEngineControllerV2, IEAEngineController, IEAEngineHandlesResume, IEngineScheduleHost, IEAEngineHandlesPluginUnrecoverable, IEAEngineSettingsStore, ISupportModulesManager, IEAEngineSupportTrayIPCEvents, IEAEngineHandlesSessionChangesV2, IEAEngineHandlesSessionChanges, BribeTro.PubSubEvents.ISupportEventAggregator, IEAEngineSupportTrayIPCScanEvents, IEAEngineSupportTrayIPCCommandEvents, ISDKUpdater, IEAEngineScanPhaseProgress, IEAEngineSupportTrayIPCResultsEvents, IEARestart, IEALoggingConfiguration, IEAEngineHasUriHostExclusions, IEAEngineHasSafeDeferrableSettingsShared, IEASupportServiceControlStatusUpdates, NebulaExclusions.Host.IProvideExclusionsRegistrar, IEAEngineExtraPropertySettingsRegistration, IManageELAM, BribeTro.INetworkService, IEngineDownloader
    {
        /// <summary>
        /// Merges the reboot settings of all policy packages and hands them to the restart supervisor
        /// </summary>
        /// <param name="eaPolicy">The policy whose packages carry the reboot settings</param>
        private void DetermineEngineRebootSettings(EAPolicy eaPolicy)
        {
            RebootSettings settings = new RebootSettings();
            Package amPack = null;
            try
            {
                // Reboot settings can come from any product package, but we want to merge these setting together.
                if (eaPolicy != null && eaPolicy.packages.Any())
                {
                    foreach (var package in eaPolicy.packages)
                    {
                        if (package.ProductName == "Asset Manager")
                        {
                            // If more than one package carries this name, the last one in the list
                            // is the one that receives the merged settings.
                            amPack = package;
                        }
                        if (!string.IsNullOrEmpty(package.Policy))
                        {
                            dynamic policy = JsonConvert.DeserializeObject(package.Policy);
                            if (policy.default_scan_settings != null)
                            {
                                // Every package with default_scan_settings contributes, in list
                                // order; how conflicting values combine is decided by
                                // RebootSettings.Merge.
                                RebootSettings perPackageSetting = JsonConvert.DeserializeObject<RebootSettings>(policy.default_scan_settings.ToString());
                                settings.Merge(perPackageSetting);
                            }
                        }
                    }
                    // The write-back happens only after every package has been merged, so the
                    // Asset Manager receives the combined result and not just its own settings.
                    if (amPack != null)
                    {
                        dynamic policy = JsonConvert.DeserializeObject(amPack.Policy);
                        if (policy.default_scan_settings != null)
                        {
                            // Null merged values fall back to allowing postponement and to
                            // rebooting being permitted, so the Asset Manager policy always
                            // carries explicit values for these two keys.
                            policy.default_scan_settings.allow_postpone_reboot = settings.AllowPostponeReboot ?? true;
                            policy.default_scan_settings.no_reboot = settings.NoReboot ?? false;
                            // The merged RRule and message are copied as they are, so null values
                            // here overwrite whatever the Asset Manager package had before.
                            policy.default_scan_settings.reboot_delay_rrule = settings.RebootDelayRRule;
                            policy.default_scan_settings.reboot_message = settings.RebootMessage;
                            // The package's policy text is replaced in place, so later readers of
                            // eaPolicy see the merged reboot settings rather than the Asset
                            // Manager's own.
                            amPack.Policy = JsonConvert.SerializeObject(policy);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // Failures are only logged and not rethrown, so a bad policy cannot stop the
                // engine from applying reboot settings.
                EAEngine.log.Info("Unable to determine the reboot policy settings",ex);
            }

            // This runs even after an exception, so the supervisor gets whatever was merged up to
            // the failing package, or defaults if none was merged.
            restartSupervisor.RebootSettings = settings;
        }

        /// <summary>
        /// This handler only logs. It does not stop the process from terminating when IsTerminating
        /// is true.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            EAEngine.log.Info("Unhandled Exception..");
            // ExceptionObject is not always an Exception, so other objects are logged through
            // their string form.
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
                EAEngine.log.Error(string.Format("Unhandled Exception caught. App Domain:{0} IsTerminating:{1}", AppDomain.CurrentDomain.FriendlyName, e.IsTerminating),
                                    ex);
            else
                EAEngine.log.Error(string.Format("Unhandled Exception caught. App Domain:{0} IsTerminating:{1}\r\n{2}", AppDomain.CurrentDomain.FriendlyName, e.IsTerminating, e.ExceptionObject));
        }

        public void RequestStop()
        {
        }

        public Guid FetchFromNebula(string url, IEAPlugin toNotify)
        {
            // The id is created before any work starts so the caller can match it against the
            // asynchronous NebulaFetchResults callback.
            Guid retValue = Guid.NewGuid();

            // Once cancellation is requested no task is started, so the returned id never receives
            // a result.
            if (!cancelSource.IsCancellationRequested)
            {
                TaskSupport.Run(async () =>
                {
                    try
                    {
                        string result = string.Empty;

                        // Prefixes are tested in this order, and any URL without a known prefix is
                        // fetched from the management server with an authenticated client.
                        if (url.StartsWith(CommandApiUrlPrefix))
                        {
                            // Slight spoof delay for ComSpec type plugins prevents active waiter deadlocks when 
                            // immediate attempt to use the ActiveWaiter is given
                            cancelSource.Token.WaitHandle.WaitOne(500);
                            var json = url.Substring(CommandApiUrlPrefix.Length);
                            var cmd = JsonConvert.DeserializeObject<CommandContext>(json);
                            boomerang.FireCommand(cmd);
                            result = JsonConvert.SerializeObject(cmd);
                        }
                        else if (url.StartsWith(IsScheduledApiUrlPrefix))
                        {
                            cancelSource.Token.WaitHandle.WaitOne(500);
                            var queryId = url.Substring(IsScheduledApiUrlPrefix.Length);
                            result = JsonConvert.SerializeObject(schedulerHost.IsScheduled(queryId, ""));
                        }
                        else if (url.StartsWith(ScheduleApiUrlPrefix))
                        {
                            cancelSource.Token.WaitHandle.WaitOne(500);
                            var json = url.Substring(ScheduleApiUrlPrefix.Length);
                            var cmd = JsonConvert.DeserializeObject<ScheduledCommand>(json);
                            // A command whose ScheduleId is already scheduled is not added a
                            // second time, but it is still echoed back as the result.
                            if (!schedulerHost.IsScheduled(cmd.ScheduleId, ""))
                            {
                                // With FireOnce, a trigger that was missed fires a single time
                                // rather than once for every missed occurrence.
                                schedulerHost.ScheduleCommand(cmd, MisfireInstructions.FireOnce);
                            }
                            result = JsonConvert.SerializeObject(cmd);
                        }
                        else
                        {

                            var client = webClientFactory.GetAuthenticatedClient();
                            var results = await client.Get(url, cancelSource.Token, null);
                            result = results;
                        }

                        toNotify.NebulaFetchResults(result, retValue);
                    }
                    catch (Exception ex)
                    {
                        log.Info(string.Format("Error fetching from nebula : {0}", retValue), ex);
                        // The literal "ERROR" under the same id is how the plugin learns that the
                        // request failed.
                        toNotify.NebulaFetchResults("ERROR", retValue);
                    }

                }, cancelSource.Token);
            }

            return retValue;
        }

        public string FetchFromNebula(string url, string pluginName)
        {
            Guid retValue = Guid.NewGuid();
            string temp = retValue.ToString();

            if (!cancelSource.IsCancellationRequested)
            {
                // This variant reports back through boomerang by plugin name rather than through
                // an object reference, so the plugin does not have to stay reachable from here.
                TaskSupport.Run(() => FetchFromNebulaAction(url, temp, pluginName), cancelSource.Token);
            }

            return temp;
        }

        /// <summary>
        /// This variant does not apply the 500 ms delay that the IEAPlugin overload uses before
        /// command and schedule requests.
        /// </summary>
        private async Task FetchFromNebulaAction(string url, string retValue, string pluginName)
        {
            try
            {
                string result;

                if (url.StartsWith(CommandApiUrlPrefix))
                {
                    var json = url.Substring(CommandApiUrlPrefix.Length);
                    var cmd = JsonConvert.DeserializeObject<CommandContext>(json);
                    boomerang.FireCommand(cmd);
                    result = JsonConvert.SerializeObject(cmd);
                }
                else if (url.StartsWith(IsScheduledApiUrlPrefix))
                {
                    var queryId = url.Substring(IsScheduledApiUrlPrefix.Length);
                    result = JsonConvert.SerializeObject(schedulerHost.IsScheduled(queryId, ""));
                }
                else if (url.StartsWith(ScheduleApiUrlPrefix))
                {
                    var json = url.Substring(ScheduleApiUrlPrefix.Length);
                    var requestedCommand = JsonConvert.DeserializeObject<ScheduledCommand>(json);

                    if (!schedulerHost.IsScheduled(requestedCommand.ScheduleId, ""))
                    {
                        schedulerHost.ScheduleCommand(requestedCommand, MisfireInstructions.FireOnce);
                    }
                    result = JsonConvert.SerializeObject(requestedCommand);
                }
                else
                {

                    var client = webClientFactory.GetAuthenticatedClient();
                    var results = await client.Get(url, cancelSource.Token, null);
                    result = results;
                }

                // A false return means the named plugin could not be notified, so that failure is
                // logged, while the fetch result itself is dropped.
                if (!boomerang.NotifyPluginsOf<IEAPlugin>(p => { p.NebulaFetchResults(result, new Guid(retValue)); }, pluginName, true))
                {
                    log.ErrorFormat("Error calling NebulaFetchResults for the {0} plugin..", pluginName);
                }
            }
            catch (Exception ex)
            {
                log.Info(string.Format("Error fetching from nebula : {0}", retValue), ex);
                // Any failure in parsing, scheduling or fetching is reported to the plugin as
                // "ERROR" under the same id. Unlike the success path, a failed notification here
                // is not logged.
                boomerang.NotifyPluginsOf<IEAPlugin>(p => { p.NebulaFetchResults("ERROR", new Guid(retValue)); }, pluginName, true);
            }
        }

        /// <summary>
        /// Download the contents of a URL to a file. This method uses an authenticated
        /// web message handler.
        /// </summary>
        /// <param name="url">The URL from which to download. URLs that start with 
        /// :command: or :schedule: are passed to the boomerang command or scheduler
        /// handlers, respectively. The will download unicode transformed xml documents
        /// that describe the status of said command or schedule object, depending upon
        /// the prefix.</param>
        /// <param name="file">The local file to save the contents of the URL</param>
        public void Download(string url, string file)
        {
            // Passes false for the third argument, which DownloadWholeFile sets to true. All other
            // behaviour is shared through the same overload.
            Download(url, file, false);
        }

        public void DownloadWholeFile(string url, string file)
        {
            Download(url, file, true);
        }
    }
}
