/*
 * Wraps a System.Diagnostics.Process behind IProcess.
 */
using System.Diagnostics;

namespace EACommon.Utils
{
    public class ProcessWrapper : IProcess
    {
        private readonly Process _instance;

        public ProcessWrapper() : this(new Process()) {}

        public ProcessWrapper(Process process)
        {
            _instance = process;
        }

        public ProcessModule MainModule
        {
            get { return _instance.MainModule; }
        }

        /// <summary>
        /// Ignores the wrapped process and returns a fresh wrapper around the running process, so
        /// this also works on a wrapper built with the parameterless constructor.
        /// </summary>
        public IProcess GetCurrentProcess()
        {
            return new ProcessWrapper(Process.GetCurrentProcess());
        }
    }
}
