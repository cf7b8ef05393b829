using EACmd.Commands;
using EACmd.Pipes;
using EACmd.Utils;
using log4net;

namespace EACmd
{
    /// <summary>
    /// -healthcheck, run by the scheduled task: asks the service for its health and, when it does
    /// not answer well, restarts it; a protected service is only started again once it has
    /// stopped. Nothing is restarted while the service is being upgraded.
    /// </summary>
    public class HealthMonitor : IMonitorHealth
    {
        private static readonly ILog _log = LogManager.GetLogger("HealthMonitor");
        private readonly RunHealthCheck _healthCheck;
        private readonly IManageServices _scm;
        private readonly ISignalProcesses _upgradingSignal;

        public HealthMonitor(IProvidePipeCommunication pipeService)
            : this(new RunHealthCheck(pipeService, new EnvelopeParser()),
                new SCM(EACmdConstants.ServiceName, EACmdConstants.ProcessName, false),
                new NamedSignal(EACmdConstants.ServiceUpgradingSignalName))
        {
        }

        internal HealthMonitor(RunHealthCheck healthCheck, IManageServices scm, ISignalProcesses upgradingSignal)
        {
            _healthCheck = healthCheck;
            _scm = scm;
            _upgradingSignal = upgradingSignal;
        }

        public ExitCode Start()
        {
            var result = _healthCheck.Run();
            _log.Info($"Health check: {result.ExitCode} {result.Message}");
            System.Console.WriteLine(result.Message);
            if (result.ExitCode == ExitCode.Success)
                return ExitCode.Success;

            using (_upgradingSignal)
            {
                if (_upgradingSignal.IsSignalled)
                {
                    _log.Info("The service is being upgraded, it is not restarted");
                    return result.ExitCode;
                }
            }

            _scm.ProtectedService = _healthCheck.HealthCheckResult?.ProtectedService == true;
            _log.Warn("The service did not pass the health check, restart it" + (_scm.ProtectedService ? " once it has stopped" : ""));
            var restarted = _scm.ProtectedService ? _scm.RestartProtectedService() : _scm.RestartService();
            return restarted ? ExitCode.Success : result.ExitCode;
        }
    }
}
