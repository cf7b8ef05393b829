using System;

namespace EACommon.Security
{
    /// <summary>
    /// A class that allocates and frees unmanaged memory
    /// </summary>
    internal sealed class UnmanagedPointer : IDisposable
    {
        /// <summary>
        /// This instance owns the memory from construction until it is freed. Zero means nothing is
        /// left to free.
        /// </summary>
        private IntPtr _ptr;
        private AllocMethod _meth;

        /// <summary>
        /// Initializes a new instance of the UnmanagedPointer class
        /// </summary>
        /// <param name="ptr">A pointer to unmanaged memory</param>
        /// <param name="method">A method of allocating unmanaged memory</param>
        internal UnmanagedPointer(IntPtr ptr, AllocMethod method)
        {
            this._meth = method;
            this._ptr = ptr;
        }

        /// <summary>
        /// Finalizer of the UnmanagedPointer class. Releases the unmanaged memory if it was not released yet
        /// </summary>
        ~UnmanagedPointer()
        {
            // Runs only if Dispose was never called, so the memory is still released when the
            // object is collected.
            this.Dispose(false);
        }

        /// <summary>
        /// Releases unmanaged memory allocated for a pointer
        /// </summary>
        /// <param name="disposing">A flag specifying that is it a valid call of the method</param>
        private void Dispose(bool disposing)
        {
            if (this._ptr != IntPtr.Zero)
            {
                // The zero value of AllocMethod is freed with FreeHGlobal. It must match how the
                // pointer was allocated.
                if (this._meth == 0)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(this._ptr);
                }
                else if (this._meth == AllocMethod.CoTaskMem)
                {
                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(this._ptr);
                }
                // Clearing the pointer makes further Dispose or finalizer calls do nothing.
                this._ptr = IntPtr.Zero;
            }

            // Suppressing finalization only on an explicit Dispose prevents the finalizer from
            // running after the memory is already gone.
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Releases all resources used by the current instance of the UnmanagedPointer class
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Implicitly converts UnmanagedPointer object to IntPtr.
        /// </summary>
        /// <param name="ptr">An UnmanagedPointer object to convert</param>
        public static implicit operator IntPtr(UnmanagedPointer ptr)
        {
            // Ownership stays with this object. After Dispose the conversion yields IntPtr.Zero,
            // and a null reference throws.
            return ptr._ptr;
        }
    }
}
