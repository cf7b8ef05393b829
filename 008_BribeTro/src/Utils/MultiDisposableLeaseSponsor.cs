/*
 * Sponsors the remoting leases of many marshal-by-reference objects at once and keeps them alive
 * until it is disposed. Sponsor registers each MarshalByRefObject and returns its argument
 * unchanged, so it can wrap creation calls. Dispose unregisters every object, and after that
 * renewals return zero.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;

namespace BribeTro.Utils
{
    public class MultiDisposableLeaseSponsor : AbstractLeaseSponsor, IDisposable
    {
        private readonly List<MarshalByRefObject> leasedObjects = new List<MarshalByRefObject>();
        private bool isDisposed;

        public T Sponsor<T>(T obj)
        {
            var marshalObject = obj as MarshalByRefObject;
            // Objects that are not marshal-by-reference are returned untouched and are never
            // tracked.
            if (marshalObject != null)
            {
                leasedObjects.Add(marshalObject);
                Register(marshalObject);
            }

            return obj;
        }

        public void Dispose()
        {
            if (!isDisposed)
            {
                isDisposed = true;
                foreach (var marshalObject in leasedObjects)
                    UnRegister(marshalObject);

                leasedObjects.Clear();
            }
        }

        protected override bool AllowToExpire()
        {
            return isDisposed;
        }
    }
}
