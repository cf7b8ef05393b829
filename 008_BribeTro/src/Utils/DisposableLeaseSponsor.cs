using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;

namespace BribeTro.Utils
{
    /// <summary>
    /// Manages the lifetime of MBR Objects via ISponsor interface.
    /// Use this when you simply want to dispose marshal by ref object after you closed channel to MBR object.
    /// </summary>
    public class DisposableLeaseSponsor : AbstractLeaseSponsor, IDisposable
    {
        /// <summary>
        /// Null when the constructor argument was not a MarshalByRefObject; UnRegister then
        /// receives null.
        /// </summary>
        private MarshalByRefObject marshalObject;
        private bool isDisposed;

        /// <summary>
        /// Passing a non-remotable object is allowed and yields a sponsor that manages nothing.
        /// </summary>
        public DisposableLeaseSponsor(Object obj)
        {
            this.marshalObject = obj as MarshalByRefObject;
            if (marshalObject == null)
                return;

            Register(marshalObject);
        }

        /// <summary>
        /// Repeat calls are no-ops; after the first, Renewal returns zero so the lease can expire.
        /// </summary>
        public void Dispose()
        {
            if (!isDisposed)
            {
                isDisposed = true;
                UnRegister(marshalObject);
                this.marshalObject = null;
            }
        }

        /// <summary>
        /// Keeps renewing the lease until Dispose has run.
        /// </summary>
        protected override bool AllowToExpire()
        {
            return isDisposed;
        }
    }
}
