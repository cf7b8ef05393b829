/*
 * Keeps two process-wide, in-memory tables behind static methods. One holds the interface options
 * and uninstall password last recorded for each policy type; the other holds the last failure time
 * seen for each policy etag. SetCachePolicyValues fills the first table, and
 * GetBestCachePolicyValues reads it back in a fixed order of precedence, which is how BasicPolicy
 * gets its overlay. Writes to each table go through that table's own lock object.
 */
using BribeTro.Payloads;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace EAEngine.Policies
{
    class CachedPolicyValues
    {
        public string EndpointInterfaceOptions;
        public string UninstallPassword;
    }

    class PolicyCacheHelper
    {
        /// <summary>
        /// Caches the UIOptions + Uninstall password, so that next startup we can use them to create the basic policy
        /// </summary>
        public static void SetCachePolicyValues(PolicyType policyType, EAPolicy policy)
        {
            lock (policyValuesLock)
            {
                CachedPolicyValues value;
                // An existing entry is updated in place rather than replaced, so a
                // CachedPolicyValues reference returned earlier by GetBestCachePolicyValues sees
                // the new values.
                if (cachedPolicyValues.ContainsKey(policyType))
                {
                    value = cachedPolicyValues[policyType];
                }
                else
                {
                    value = new CachedPolicyValues();
                    cachedPolicyValues.Add(policyType, value);
                }

                // Stored as JSON text so that BasicPolicy can parse it straight into a JObject.
                value.EndpointInterfaceOptions = JsonConvert.SerializeObject(policy.policy.EndpointInterfaceOptions);
                value.UninstallPassword = policy.UninstallPassword;
            }
        }

        /// <summary>
        /// Providing the best overall policy values, in the following order: 
        /// 1. The most recently applied policy, successful or not.
        /// 2. The Backup policy.
        /// 3. The Basic policy.
        /// </summary>
        public static CachedPolicyValues GetBestCachePolicyValues()
        {
            // With only Backup and Basic cached, for example, the Backup entry is returned.
            if (cachedPolicyValues.ContainsKey(PolicyType.LatestPolicy))
            {
                return cachedPolicyValues[PolicyType.LatestPolicy];
            }
            else if (cachedPolicyValues.ContainsKey(PolicyType.BackupPolicy))
            {
                return cachedPolicyValues[PolicyType.BackupPolicy];
            }
            else if (cachedPolicyValues.ContainsKey(PolicyType.BasicPolicy))
            {
                return cachedPolicyValues[PolicyType.BasicPolicy];
            }
            return null;
        }

        public static void SetLastFailedPolicyEtagDate(string etag, DateTime date)
        {
            // Null or empty etags are dropped without a record.
            if (string.IsNullOrEmpty(etag))
            {
                return;
            }

            lock (failedPolicyDatesLock)
            {
                // Each etag keeps one date, so a repeated failure overwrites the earlier date.
                if (lastFailedPolicyEtagDates.ContainsKey(etag))
                {
                    lastFailedPolicyEtagDates[etag] = date;
                }
                else
                {
                    lastFailedPolicyEtagDates.Add(etag, date);
                }
            }
        }

        public static DateTime? GetLastFailedPolicyEtagDate(string etag)
        {
            // Null means this etag has never been recorded as failed.
            if (lastFailedPolicyEtagDates.ContainsKey(etag))
            {
                return lastFailedPolicyEtagDates[etag];
            }
            return null;
        }

        /// <summary>
        /// The capacity is preset to the number of PolicyType names, one slot per type.
        /// </summary>
        static Dictionary<PolicyType, CachedPolicyValues> cachedPolicyValues = new Dictionary<PolicyType, CachedPolicyValues>(Enum.GetNames(typeof(PolicyType)).Length);
        static Dictionary<string, DateTime> lastFailedPolicyEtagDates = new Dictionary<string, DateTime>();
        public static readonly TimeSpan LockedEtagTimeout = new TimeSpan(24, 0, 0);

        static object policyValuesLock = new object();
        static object failedPolicyDatesLock = new object();
    }
}
