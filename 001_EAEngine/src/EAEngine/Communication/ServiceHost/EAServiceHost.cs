/*
 * Hosts a single service instance; because ApplyConfiguration only logs, no service settings load
 * from the application configuration, so endpoints and behaviors must be added in code.
 */
namespace EAEngine.Communication.ServiceHost
{
    using System;
    using System.ServiceModel;

    using log4net;

    public class EAServiceHost : ServiceHost
    {
        static readonly ILog _log = LogManager.GetLogger("EAServiceHost");

        public EAServiceHost(object singleton, params Uri[] baseAddresses)
            : base(singleton, baseAddresses)
        {
        }

        protected override void ApplyConfiguration()
        {
            _log.Debug("Overriden ApplyConfiguration called");
        }
    }
}
