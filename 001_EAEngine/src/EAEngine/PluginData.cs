/*
 * Serializable holder pairing an IEAPlugin with an AppDomain.
 */
using BribeTro;
using System;

namespace EAEngine
{
    [Serializable]
    public class PluginData
    {
        public IEAPlugin Plugin { get; set; }
        public AppDomain AppDomain { get; set; }
    }
}
