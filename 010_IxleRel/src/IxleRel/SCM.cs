using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace IxleRel
{
    /// <summary>
    /// The agent service's own entry in the service control manager. Mono has no service control
    /// manager: there mono-service runs the service, and it is running while mono-service's lock
    /// file exists.
    /// </summary>
    class SCM
    {
        private static readonly bool IsMonoService = Environment.OSVersion.Platform == PlatformID.Unix;
        private readonly string _serviceName;
        private readonly string _exePath = Assembly.GetEntryAssembly().Location;

        public SCM()
        {
            using (ProjectInstaller installer = new ProjectInstaller())
            {
                _serviceName = installer.ServiceName;
            }
        }

        /// <summary>
        /// The lock file the README's start command gives mono-service.
        /// </summary>
        internal string LockFile => Path.Combine(Path.GetTempPath(), Path.GetFileName(_exePath) + ".lock");

        /// <summary>
        /// Only a stopped service is started; false when it is still running or missing.
        /// </summary>
        public bool StartService()
        {
            if (IsMonoService)
            {
                if (File.Exists(LockFile))
                {
                    return false;
                }
                string folder = Path.GetDirectoryName(_exePath);
                return Process.Start("mono-service", $"-l:\"{LockFile}\" -d:\"{folder}\" \"{_exePath}\"") != null;
            }
            using (ServiceController svc = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == _serviceName))
            {
                if ((svc != null) && (svc.Status == ServiceControllerStatus.Stopped))
                {
                    svc.Start();
                    return true;
                }
            }
            return false;
        }

        public bool ServiceExists()
        {
            if (IsMonoService)
            {
                return File.Exists(LockFile);
            }
            using (ServiceController svc = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == _serviceName))
            {
                return svc != null;
            }
        }
    }
}
