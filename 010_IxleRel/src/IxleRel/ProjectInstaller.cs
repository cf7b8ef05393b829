using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace IxleRel
{
    /// <summary>
    /// Installs the agent service; its names are the service's names.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private readonly ServiceProcessInstaller processInstaller = new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem };
        private readonly ServiceInstaller serviceInstaller = new ServiceInstaller
        {
            ServiceName = "MBEndpointAgent",
            DisplayName = "Draberia Endpoint Agent",
            StartType = ServiceStartMode.Automatic
        };

        public ProjectInstaller()
        {
            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }

        public string ServiceName => serviceInstaller.ServiceName;

        public string DisplayName => serviceInstaller.DisplayName;
    }
}
