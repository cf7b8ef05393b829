/*
 * Interface over System.Diagnostics.Process, so that code can start a process, wait for it, kill
 * it and read its output through this contract. Initialize sets up a new or a given Process, and
 * ProcessInstance exposes the wrapped object. The attributes repeat the designer and monitoring
 * metadata found on the framework's matching Process members.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using SystemInterface.IO;

namespace SystemInterface.Diagnostics
{
    public interface IProcess
    {
        void Initialize();

        void Initialize(Process process);

        [MonitoringDescription("ProcessExitCode")]
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        int ExitCode { get; }

        void Close();

        Process ProcessInstance { get; }

        string ProcessName { get; }

        [Browsable(false)]
        [MonitoringDescription("ProcessTerminated")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        bool HasExited { get; }

        int Id { get; }

        bool Start();

        IProcessStartInfo StartInfo { get; set; }

        void WaitForExit();

        /// <summary>
        /// Mirrors Process.WaitForExit(int), which returns false if the process is still running
        /// after that many milliseconds.
        /// </summary>
        bool WaitForExit(int milliseconds);

        [Browsable(false)]
        [DefaultValue(false)]
        [MonitoringDescription("ProcessEnableRaisingEvents")]
        bool EnableRaisingEvents { get; set; }

        [Category("Behavior")]
        [MonitoringDescription("ProcessExited")]
        event EventHandler Exited;

        /// <summary>
        /// Mirrors Process.WaitForInputIdle, which applies only to processes that have a message
        /// loop.
        /// </summary>
        bool WaitForInputIdle();

        void Kill();

        [Browsable(false)]
        [MonitoringDescription("ProcessStandardOutput")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        IStreamReader StandardOutput { get; }

        void Dispose();
    }
}
