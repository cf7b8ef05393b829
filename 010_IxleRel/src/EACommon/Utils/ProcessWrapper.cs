/*
 * Wraps a Process behind IProcess, exposing its main module and a way to obtain a wrapper for the
 * running process.
 */
using System.Diagnostics;

namespace EACommon.Utils
{
    public class ProcessWrapper : IProcess
    {
        private readonly Process _instance;

        /// <summary>
        /// The default wrapper holds an unstarted Process. Call GetCurrentProcess to get a wrapper
        /// whose MainModule reports the running program.
        /// </summary>
        public ProcessWrapper() : this(new Process()) { }

        public ProcessWrapper(Process process)
        {
            _instance = process;
        }

        public ProcessModule MainModule
        {
            get { return _instance.MainModule; }
        }

        public IProcess GetCurrentProcess()
        {
            return new ProcessWrapper(Process.GetCurrentProcess());
        }
    }
}
