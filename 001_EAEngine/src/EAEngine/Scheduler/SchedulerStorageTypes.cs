/*
 * Holds the scheduler's serialization choice and a hook that applies SQLite interop bitness.
 */
using EAEngine.UserModules;
using BribeTro;
using NebulaCommunication.Contract;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.AdoJobStore;
using EAEngine.Utils;
using NebulaExclusions;

namespace EAEngine.Scheduler
{
    public enum SchedulerSerializationType
    {
        /// <summary>
        /// The values start at 1, so an uninitialised field of this enum (0) matches neither Binary
        /// nor Json.
        /// </summary>
        Binary = 1,
        Json = 2
    }

    public interface ISQLInteropBitnessManager
    {
        void ApplySQLiteInteropBitness();
    }
}
