/*
 * Waits for a request to shut down one process, given by PID, then escalates through three ways of
 * ending it. Monitor creates named global events built from SessionId and SID, registers a window
 * message under the trigger event's name, and starts a background task that waits until
 * TriggerKillSwitch sets mre or Close or Dispose cancels cts. When triggered,
 * GracefulToHarshTermination signals the trigger event, then broadcasts the registered message,
 * then terminates the process, waiting up to five seconds after each step. It stops as soon as the
 * process has exited or cancellation is requested. Monitor must run before TriggerKillSwitch for
 * anything to be terminated.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using EAEngine.Conditions;
using EAEngine.Native.WindowsKernel;
using EAEngine.Utils;

namespace EAEngine
{
	public class KillSwitchItem : IDisposable
	{
		/// <summary>
		/// Wait after each strategy; the total used by Dispose covers 3 × 5000 ms plus the 1000 ms
		/// pause in TerminateSingleProcess, 16000 ms in all.
		/// </summary>
		private const int KillSwitchStrategyWaitTimeoutMs = 5000;
		private const int TotalKillSwitchStrategyWaitTimeoutMs = 20000;

		[DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern int RegisterWindowMessage(string lpString);

		[DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		static extern bool SendNotifyMessage(int hWnd, int Msg, int wParam, int lParam);

		private CancellationTokenSource cts = new CancellationTokenSource();
		private static readonly ILog log = LogManager.GetLogger("KillSwitchItem");
		/// <summary>
		/// Set only by TriggerKillSwitch and never reset, so a waiting task then takes the
		/// termination path.
		/// </summary>
		private ManualResetEventSlim mre = new ManualResetEventSlim(false);
		/// <summary>
		/// Held open for the object's lifetime so the named event exists while monitoring;
		/// KillSwitchByEventWait sets it as the first, cooperative signal.
		/// </summary>
		private EventWaitHandle triggerEvent;
		private Task waitForShutdownTask;

		public bool IsMonitoring { get; set; }
		public int PID { get; set; }

		protected string SID { get; set; }

		protected int SessionId { get; set; }

		private int registerWinMsg;

		public KillSwitchItem(int pid, int sessionId, string sid)
		{
			this.PID = pid;
			this.SessionId = sessionId;
			this.SID = sid;
		}

		public void Close()
		{
			cts.Cancel();
		}

		public void Monitor()
		{
			string activateEventName;
			string triggerEventName;

			try
			{
				IsMonitoring = true;
				log.Debug($"Monitor - IsMonitoring={IsMonitoring}");

				triggerEventName = $"Global\\EventDraberiaMBCoudEAEAUserAgentTriggerKillSwitch{SessionId}{SID}";
				this.triggerEvent = CreateSecuredEventWaitHandle(false, triggerEventName);
				activateEventName = $"Global\\EventDraberiaMBCoudEAEAUserAgentArmKillSwitch{SessionId}{SID}";
				// A result of 0 means registration failed, and KillSwitchByBroadcastWindowsMessage
				// then skips its strategy.
				registerWinMsg = RegisterWindowMessage( triggerEventName );
				log.Debug($"Monitor - RegisterWindowMessage {triggerEventName}  ({registerWinMsg})");

				waitForShutdownTask = TaskSupport.Run(() =>
				{
					try
					{
						log.Debug($"Monitor - CreateSecuredEventWaitHandle named {activateEventName} for PID: {PID}");
						// The activation event is created signaled and stays open only while the
						// task waits, so it exists just while the kill switch is armed.
						using (CreateSecuredEventWaitHandle(true, activateEventName))
						{
							log.Debug($"Monitor - Wait for manual reset event named {triggerEventName} to signal for PID: {PID}");

							var handles = new[] { this.mre.WaitHandle, this.cts.Token.WaitHandle };

							int idx = -1;
							// WaitAny returns the lowest index among signaled handles, so a
							// trigger (0) wins over a simultaneous cancel (1).
							switch (idx = WaitHandle.WaitAny(handles))
							{
								case 0:
									log.Debug($"Monitor - KillSwitch signaled for {triggerEventName}");
									GracefulToHarshTermination();
									break;
								case 1:
									log.Debug($"Monitor - KillSwitch Canceled for  {triggerEventName}");
									break;
								default:
									log.Debug($"Monitor - WaitAny returned unexpected value ({idx}) for {triggerEventName}");
									break;
							}
						}
					}
					catch (Exception e)
					{
						log.Warn($"Monitor - Failure while monitoring process kill switch - PID: {PID} for SID:{SID} in Session: {SessionId}", e);
					}
					finally
					{
						log.Debug($"Monitor - Task is done work.");
					}
				});
			}
			catch (Exception e)
			{
				log.Error(e);
			}
		}

		/// <summary>
		/// Blocks the caller, without a timeout, until the task has run the whole termination
		/// sequence; without a prior Monitor call it only sets mre.
		/// </summary>
		public void TriggerKillSwitch()
		{
			log.Debug($"Monitor - TriggerKillSwitch");

			mre.Set();
			if (waitForShutdownTask != null)
			{
				//wait for task.
				waitForShutdownTask.Wait();
			}
		}

		/// <summary>
		/// GetProcessById throws ArgumentException when no process has that PID, so a process
		/// already gone skips all strategies and the error reaches the task's catch; the finally
		/// check uses the same exception to report success.
		/// </summary>
		private void GracefulToHarshTermination()
		{
			try
			{
				using (var p = System.Diagnostics.Process.GetProcessById(PID))
				{
					KillSwitchByEventWait(p);
					KillSwitchByBroadcastWindowsMessage(p);
					KillSwitchByTerminator(p);
				}
			}
			finally
			{
				try
				{
					using (System.Diagnostics.Process.GetProcessById(PID))
					{
						log.Info($"Monitor - Warning -- Process ({PID}) still exists!");
					}
				}
				catch (ArgumentException)
				{
					log.Info($"Monitor - Success -- Process ({PID}) has been terminated!");
				}
			}
		}

		private void KillSwitchByEventWait(System.Diagnostics.Process p)
		{
			// Each strategy returns at once if the process has exited or cancellation was
			// requested, which is how the escalation stops early.
			if (p == null || p.HasExited || this.cts.IsCancellationRequested)
			{
				return;
			}

			log.Info($"Monitor - Execute KillSwitchByEventWait");
			this.triggerEvent.Set();

			if (!p.WaitForExit(KillSwitchStrategyWaitTimeoutMs))
			{
				log.Info($"Timeout waiting for Shutdown task to complete KillSwitchByEventWait strategy. Try another KillSwitch strategy.");
			}
		}

		private void KillSwitchByBroadcastWindowsMessage(System.Diagnostics.Process p)
		{
			if (p == null || p.HasExited || this.cts.IsCancellationRequested)
			{
				return;
			}

			if (registerWinMsg != 0)
			{
				log.Info($"Monitor - Execute KillSwitchByBroadcastWindowsMessage");
				// HWND_BROADCAST sends to all top-level windows, and SendNotifyMessage doesn't
				// wait for windows of other threads to handle it.
				SendNotifyMessage(0xFFFF /*HWND_BROADCAST*/, registerWinMsg, 0, 0 );

				if (!p.WaitForExit(KillSwitchStrategyWaitTimeoutMs))
				{
					log.Info($"Timeout waiting for Shutdown task to complete KillSwitchByBroadcastWindowsMessage strategy. Try KillSwitch another strategy.");
				}
			}
		}

		private void KillSwitchByTerminator(System.Diagnostics.Process p)
		{
			if (p == null || p.HasExited || this.cts.IsCancellationRequested)
			{
				return;
			}

			//Admin needs SE_TCB_NAME to terminate the UA.
			log.Info($"Monitor - Adjust Privilege for SE_TCB_NAME");
			using (var _ = PrivilegeScope.Create("SeTcbPrivilege"))
			{
				log.Info($"Monitor - Execute KillSwitchByTerminator");
				TerminateSingleProcess(p);

				if (!p.WaitForExit(KillSwitchStrategyWaitTimeoutMs))
				{
					log.Info($"Timeout waiting for Shutdown task to complete KillSwitchByTerminator strategy.");
				}
			}
		}

		private void TerminateSingleProcess(System.Diagnostics.Process p)
		{
			if (p == null || p.HasExited || this.cts.IsCancellationRequested)
			{
				return;
			}

			var id = p.Id;
			try
			{
				IntPtr processHandle = MachineImpl.OpenProcess(MachineImpl.ProcessAccessFlags.All, true, id);
				try
				{
					// A zero handle with last error 0 does not stop the attempt; only a non-zero
					// error code ends it here.
					if (processHandle == IntPtr.Zero)
					{
						uint err = MachineImpl.GetLastError();
						if (err > 0)
						{
							var e = new System.ComponentModel.Win32Exception((int)err);
							log.Info($"Monitor - TerminateSingleProcess - OpenProcess failed : code={err} hr={e.ErrorCode} msg={e.Message}");
							return;
						}
					}

					// IntPtr.Zero names the local server, and 0 is the exit code given to the
					// process.
					bool terminated = global::EAEngine.Native.WindowSession.Native.WTSTerminateProcess(IntPtr.Zero, id, 0x00);
					if (!terminated)
					{
						uint err = MachineImpl.GetLastError();
						if (err > 0)
						{
							var e = new System.ComponentModel.Win32Exception((int)err);
							log.Info($"Monitor - TerminateSingleProcess - WTSTerminateProcess failed : code={err} hr={e.ErrorCode} msg={e.Message}");
							return;
						}
					}

					// A one-second pause that Close or Dispose can cut short, giving the process
					// time to exit before HasExited is read.
					this.cts.Token.WaitHandle.WaitOne(1000);
					if (this.cts.IsCancellationRequested)
					{
						return;
					}

					if (!p.HasExited)
					{
						log.Info($"Monitor - Warning - Terminate Process failed.");
					}
				}
				finally
				{
					if (processHandle != IntPtr.Zero)
					{
						WindowsKernelImports.CloseHandle(processHandle);
					}
				}
			}
			catch (Exception e)
			{
				log.Error($"Monitor - Failure during TerminateSingleProcess", e);
			}
		}

		/// <summary>
		/// Everyone may only wait on the event, built-in Users may also set and reset it, and the
		/// creator owner and LocalSystem get full control. If the name already exists, the existing
		/// event is opened and initialState and this security do not apply.
		/// </summary>
		private EventWaitHandle CreateSecuredEventWaitHandle(bool initialState, string eventName)
		{
			bool createdNew;

			var security = new EventWaitHandleSecurity();
			var everyoneSID = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
			var usersSID = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
			var creatorOwnerSID = new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null);
			var systemSID = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
			security.AddAccessRule(new EventWaitHandleAccessRule(everyoneSID, EventWaitHandleRights.Synchronize, AccessControlType.Allow)); //signal across sessions.
			security.AddAccessRule(new EventWaitHandleAccessRule(usersSID, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow));
			security.AddAccessRule(new EventWaitHandleAccessRule(creatorOwnerSID, EventWaitHandleRights.FullControl, AccessControlType.Allow));
			security.AddAccessRule(new EventWaitHandleAccessRule(systemSID, EventWaitHandleRights.FullControl, AccessControlType.Allow));
			return new EventWaitHandle(initialState, EventResetMode.ManualReset, eventName, out createdNew, security);
		}

		#region IDisposable Support
		private bool disposedValue = false; // To detect redundant calls

		/// <summary>
		/// Cancels first so a waiting task or a running strategy stops early, then waits up to 20
		/// seconds for the task before disposing it, the token source and both events.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					log.Debug("Disposing managed resources");

					cts.Cancel();
					if (waitForShutdownTask != null)
					{
						if (!waitForShutdownTask.Wait(TotalKillSwitchStrategyWaitTimeoutMs))
						{
							log.Warn($"Timeout waiting for Shutdown task to complete all 3 graceful termination strategies.");
						}
						waitForShutdownTask.Dispose();
					}

					cts.Dispose();
					mre?.Dispose();
					triggerEvent?.Dispose();
				}

				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}
		#endregion
	}
}
