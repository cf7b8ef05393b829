// Stands in for SystemWrapper.Diagnostics.ProcessWrap of the SystemWrapper library (not served),
// whose IProcess EACmd carries in 004_EACmd/src/SystemInterface. Used by EACmd's
// SCM.GetServiceProcess; each member passes through to System.Diagnostics.Process. Built into
// EACmd.exe, beside IProcess (the SystemWrapper.dll stand-in in the folder above has no IProcess).
using System;
using System.Diagnostics;
using SystemInterface.Diagnostics;
using SystemInterface.IO;
using SystemWrapper.IO;

namespace SystemWrapper.Diagnostics
{
    public class ProcessWrap : IProcess
    {
        public ProcessWrap()
        {
            Initialize();
        }

        public ProcessWrap(Process process)
        {
            Initialize(process);
        }

        public void Initialize()
        {
            Initialize(new Process());
        }

        public void Initialize(Process process)
        {
            ProcessInstance = process;
        }

        public Process ProcessInstance { get; private set; }

        public int ExitCode => ProcessInstance.ExitCode;

        public string ProcessName => ProcessInstance.ProcessName;

        public bool HasExited => ProcessInstance.HasExited;

        public int Id => ProcessInstance.Id;

        public IProcessStartInfo StartInfo
        {
            get => new ProcessStartInfoWrap(ProcessInstance.StartInfo);
            set => ProcessInstance.StartInfo = value.ProcessStartInfoInstance;
        }

        public bool EnableRaisingEvents
        {
            get => ProcessInstance.EnableRaisingEvents;
            set => ProcessInstance.EnableRaisingEvents = value;
        }

        public event EventHandler Exited
        {
            add => ProcessInstance.Exited += value;
            remove => ProcessInstance.Exited -= value;
        }

        public IStreamReader StandardOutput => new StreamReaderWrap(ProcessInstance.StandardOutput);

        public void Close() => ProcessInstance.Close();

        public bool Start() => ProcessInstance.Start();

        public void WaitForExit() => ProcessInstance.WaitForExit();

        public bool WaitForExit(int milliseconds) => ProcessInstance.WaitForExit(milliseconds);

        public bool WaitForInputIdle() => ProcessInstance.WaitForInputIdle();

        public void Kill() => ProcessInstance.Kill();

        public void Dispose() => ProcessInstance.Dispose();
    }
}
