using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EACmd.DataContract;

namespace EACmd.Utils
{
    /// <summary>
    /// What a Win32_Process query gives (name, executable path, command line), read from /proc
    /// where Mono has no WMI. A .NET program runs as "mono ... Name.exe args", so the process is
    /// named after its first .exe argument.
    /// </summary>
    internal static class UnixProcesses
    {
        public static List<ExternalCommand> Find(params string[] namePrefixes)
        {
            var results = new List<ExternalCommand>();
            foreach (var folder in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            {
                string[] args;
                try
                {
                    args = File.ReadAllText(Path.Combine(folder, "cmdline")).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                }
                catch (IOException)
                {
                    continue; // the process has ended
                }

                var program = args.FirstOrDefault(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    && namePrefixes.Any(p => Path.GetFileName(a).StartsWith(p, StringComparison.OrdinalIgnoreCase)));
                if (program == null)
                    continue;

                results.Add(new ExternalCommand
                {
                    Name = Path.GetFileName(program),
                    ExecutablePath = Path.Combine(folder, "cwd", program),
                    CommandLine = string.Join(" ", args)
                });
            }
            return results;
        }
    }
}
