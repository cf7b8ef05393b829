using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;

namespace IxleRel.Utils
{
    internal static class PasswordUtils
    {
        private static readonly string[] UninstallerNames = { "msiexec", "EndpointAgent" };

        /// <summary>
        /// Command line of a running uninstaller (msiexec or EndpointAgent.exe) that passes a
        /// password, or null when there is none, as when the agent uninstalls itself.
        /// </summary>
        internal static string GetPasswordProcessCommandLine()
        {
            IEnumerable<string> commandLines = Environment.OSVersion.Platform == PlatformID.Unix ? ReadProcCommandLines() : QueryCommandLines();
            return commandLines.FirstOrDefault(c => c.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0
                && UninstallerNames.Any(n => c.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        private static IEnumerable<string> QueryCommandLines()
        {
            var query = new ObjectQuery("SELECT CommandLine FROM Win32_Process WHERE Name like 'msiexec%' OR Name like 'EndpointAgent%'");
            using (var searcher = new ManagementObjectSearcher(query))
            using (var objects = searcher.Get())
            {
                return objects.Cast<ManagementBaseObject>().Select(o => o["CommandLine"]?.ToString()).Where(c => c != null).ToList();
            }
        }

        /// <summary>
        /// Linux has no WMI: every process's arguments are in /proc/[pid]/cmdline, NUL-separated.
        /// </summary>
        private static IEnumerable<string> ReadProcCommandLines()
        {
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                string commandLine = null;
                try
                {
                    commandLine = File.ReadAllText(Path.Combine(folder, "cmdline")).Replace('\0', ' ').Trim();
                }
                catch (Exception)
                {
                    // not a process folder, or the process has ended
                }
                if (!string.IsNullOrEmpty(commandLine))
                {
                    yield return commandLine;
                }
            }
        }
    }
}
