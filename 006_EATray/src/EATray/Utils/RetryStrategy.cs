/*
 * Holds one process-wide retry delay that steps through the seconds table 1, 2, 3, 5, 8, 13, 21,
 * 34, 55. Callers advance it with NextStrategy after a failure and restart it with ResetStrategy.
 */
using EATray.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace EATray.Utils
{
    public static class RetryStrategy
    {
        private static readonly List<int> _retryStrategy = new List<int>
        {
            1,
            2,
            3,
            5,
            8,
            13,
            21,
            34,
            55,
        };
        private static int _retryStrategyIndex = 0;

        public static void ResetStrategy() => _retryStrategyIndex = 0;
        public static void NextStrategy()
        {
            // The index saturates at the last entry. From the ninth call on, CurrentRetryDelay
            // stays at 55 seconds, which equals LastCurrentRetryDelay.
            if (_retryStrategyIndex < _retryStrategy.Count - 1)
            {
                _retryStrategyIndex++;
            }
        }
        public static TimeSpan CurrentRetryDelay => TimeSpan.FromSeconds(_retryStrategy[_retryStrategyIndex]);
        public static TimeSpan LastCurrentRetryDelay => TimeSpan.FromSeconds(_retryStrategy[_retryStrategy.Count - 1]);
    }
}
