/*
 * Wraps an unmanaged memory block and frees it with the release call that matches how it was
 * allocated. This happens either on Dispose or from the finalizer if Dispose was never called. The
 * implicit IntPtr conversion lets the wrapper be passed straight to marshalling calls.
 */
using System;
using System.Runtime.InteropServices;

namespace EACommon.Security
{
    enum AllocMethod
    {
        HGlobal,
        CoTaskMem
    };

    sealed class UnmanagedPointer : IDisposable
    {
        IntPtr _ptr;
        AllocMethod _meth;

        internal UnmanagedPointer(IntPtr ptr, AllocMethod method)
        {
            _meth = method;
            _ptr = ptr;
        }

        ~UnmanagedPointer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Zeroing _ptr after freeing makes repeated Dispose calls harmless. SuppressFinalize runs
        /// only on explicit disposal, so the finalizer does not free the block a second time.
        /// </summary>
        private void Dispose(Boolean disposing)
        {
            if (_ptr != IntPtr.Zero)
            {
                if (_meth == AllocMethod.HGlobal)
                {
                    Marshal.FreeHGlobal(_ptr);
                }
                else if (_meth == AllocMethod.CoTaskMem)
                {
                    Marshal.FreeCoTaskMem(_ptr);
                }
                _ptr = IntPtr.Zero;
            }

            if (disposing)
                System.GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public static implicit operator IntPtr(UnmanagedPointer ptr)
        {
            return ptr._ptr;
        }
    }
}
