using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;

namespace BribeTro.Utils
{
    /// <summary>
    /// Base class for MBR Object being ISponsor on self (to enable infinite lifetime)
    /// </summary>
    public abstract class AbstractLeaseSponsor : MarshalByRefObject, ISponsor
    {
        /// <summary>
        /// Return true once the sponsored objects may be collected; checked on every renewal
        /// request.
        /// </summary>
        protected abstract bool AllowToExpire();

        #region ISponsor implementation

        /// <summary>
        /// By checking what is the result of AllowToExpire() one can control when object (which is ISponsor) lifetime expires
        /// The trick is that .Renewal() method gets called only when someone has reference to lease object (by .GetLifetimeSerivce() method)
        /// and,that lease object is managed by CLR via LifetimeManager.
        /// If lease object is not in LifeTimeManagers monitor (not because it is removed, but because expires, and CLR have removed it from monitoring)
        /// then the entire logic of ISponsor interface is not processed.
        /// The question is what is the default LeaseTime for a particular lease object (In other words, how much time will CLR manage lease object
        /// and thus hold the reference to the object along with call ISponsor logic).
        /// But all that boils down to that: we have to return new LeaseTime to CLR each time we issue the ISponsor.Renewal() call.
        /// That means if previous lease time for specific lease object is say 30 min. we have to return new LeaseTime if even 10 min. has expired,
        /// since CLR decided to call .Renewal() method when 20 minutes of the lease time passed.
        /// </summary>
        public TimeSpan Renewal(ILease lease)
        {
            // Returning zero declines renewal, letting the lease run out.
            if (AllowToExpire())
            {
                return TimeSpan.Zero;
            }

            // Renews for the RenewOnCallTime setting on each request, so sponsored objects live as
            // long as this sponsor says no.
            return LifetimeServices.RenewOnCallTime;
        }

        #endregion

        #region Register/UnRegister

        protected void Register(MarshalByRefObject marshalObject)
        {
            ILease lease = RemotingServices.GetLifetimeService(marshalObject) as ILease;
            if (lease != null)
            {
                // Only objects that actually have a lease are sponsored; a null lifetime service
                // means the object never expires, so there is nothing to renew.
                lease.Register(this);
            }
        }

        protected void UnRegister(MarshalByRefObject marshalObject)
        {
            ILease lease = null;
            try
            {
                // GetLifetimeService can throw once the object is disconnected; that case is
                // treated as nothing left to unregister.
                lease = RemotingServices.GetLifetimeService(marshalObject) as ILease;
            }
            catch (RemotingException)
            {
                //the object is no longer a remote object so we can't get the lease.
                //just unregister and return.
            }

            if (lease != null)
            {
                lease.Unregister(this);
            }
        }

        #endregion

        #region Immortal

        /// <summary>
        /// Returning null gives this sponsor an infinite lease, so it stays reachable for the
        /// leases that call back into it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            //disable MBR Object expiration.
            return null;
        }

        #endregion
    }
}
