/*
 * Declares interop types for Windows service configuration: an info-level selector and a
 * failure-actions struct whose fields marshal in their declared order.
 */
using System;
using System.Runtime.InteropServices;

namespace IxleRel
{
	internal enum ServiceConfig2InfoLevel : int
	{
		SERVICE_CONFIG_DESCRIPTION = 0x00000001,
		SERVICE_CONFIG_FAILURE_ACTIONS = 0x00000002,
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct SERVICE_FAILURE_ACTIONS
	{
		[MarshalAs(UnmanagedType.U4)]
		public UInt32    dwResetPeriod;

		/// <summary>
		/// Both string fields marshal as ANSI character pointers.
		/// </summary>
		[MarshalAs(UnmanagedType.LPStr)]
		public string    lpRebootMsg;

		[MarshalAs(UnmanagedType.LPStr)]
		public string       lpCommand;

		[MarshalAs(UnmanagedType.U4)]
		public UInt32    cActions;

		/// <summary>
		/// Points to unmanaged memory holding cActions action entries.
		/// </summary>
		public IntPtr    lpsaActions;
	}
}
