/*
 * Holds the last values the engine reported for Tray as public fields, written by TrayService and
 * read when a new subscriber is brought up to date; LoggingLevel is computed on each read.
 */
namespace EAEngine.Communication
{
    using global::EAEngine.Conditions;
    using BribeTro;
    using BribeTro.Payloads;
    using global::EAEngine.Policies;

    using Newtonsoft.Json;

    public class TrayState
    {
        private readonly IEAEngine engine;
        public ProductCodeEnum ProductCode;
        public TrayStatusEnum ScanStatus;
        /// <summary>
        /// Defaults give an early subscriber fresh options and an Unknown scanner state;
        /// ScanProgress and RebootPostponeRequest stay null until set.
        /// </summary>
        public EndpointUIOptions EndpointInterfaceOptions = new EndpointUIOptions();
        public PluginState ScannerState = PluginState.Unknown;
        public ScanProgressPayload ScanProgress;
        public RebootPostponeCommand RebootPostponeRequest;
        public string AntiTamperPasswordHash;
        public ServiceControlStatusEnum ServiceControlStatus;

        public TrayState(IEAEngine engine)
        {
            this.engine = engine;
        }

        public LoggingLevel LoggingLevel
        {
            get
            {
                // Off unless the engine implements IEALoggingConfiguration, whose log4net level is
                // then mapped.
                var level = LoggingLevel.Off;
                var conf = this.engine as global::EAEngine.Configuration.IEALoggingConfiguration;
                if (conf != null)
                {
                    level = LoggingLevelMapper.FromLog4netLevel(conf.LogLevel);
                }
                return level;
            }
        }
    }
}
