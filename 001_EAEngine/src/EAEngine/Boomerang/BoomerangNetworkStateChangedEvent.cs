/*
 * Event arguments that report whether the network is available, stamped with the local time the
 * object was created.
 */
using System;

namespace EAEngine.Boomerang
{
    public class BoomerangNetworkStateChangedEvent : EventArgs
    {
        public bool IsNetworkAvailable { get; private set; }
        public DateTime When { get; }

        /// <summary>
        /// Private, so availability must always be passed explicitly through the public
        /// constructor.
        /// </summary>
        private BoomerangNetworkStateChangedEvent()
        {
            When = DateTime.Now;
            IsNetworkAvailable = false;
        }

        public BoomerangNetworkStateChangedEvent(bool IsAvailable)
        {
            When = DateTime.Now;
            IsNetworkAvailable = IsAvailable;
        }
    }
}
