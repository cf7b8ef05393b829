using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EACmd;
using NUnit.Framework;

namespace AlphaTests.EACmd
{
    /// <summary>
    /// Runs out/EACmd.exe as a user would, with its own TMPDIR: the engine's pipes are sockets
    /// there, so only an engine started with the same TMPDIR answers.
    /// </summary>
    internal static class EACmdProcess
    {
        public static string Output
        {
            get
            {
                var repo = new DirectoryInfo(TestContext.CurrentContext.TestDirectory);
                while (!File.Exists(Path.Combine(repo.FullName, "Security.sln")))
                {
                    repo = repo.Parent;
                }
                return Path.Combine(repo.FullName, "out");
            }
        }

        /// <summary>
        /// EACmd's exit code (Linux keeps its low 8 bits) and what it printed.
        /// </summary>
        public static (ExitCode, string) Run(string temp, params string[] args)
        {
            var start = new ProcessStartInfo("mono", Path.Combine(Output, "EACmd.exe") + " " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["TMPDIR"] = temp;
            using (var eacmd = Process.Start(start))
            {
                var printed = eacmd.StandardOutput.ReadToEnd();
                eacmd.WaitForExit();
                var exitCode = Enum.GetValues(typeof(ExitCode)).Cast<ExitCode>().First(c => ((int)c & 0xFF) == eacmd.ExitCode);
                return (exitCode, printed);
            }
        }
    }
}
