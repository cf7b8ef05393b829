using System;
using System.Collections.Generic;
using System.Linq;

namespace EAEngine.Scheduler
{
    /// <summary>
    /// Sorts suspended triggers into four command groups and hands them back one at a time, in
    /// priority order threat scan, asset scan, patch, software update, using the last completed
    /// command to decide which groups are still eligible.
    /// </summary>
    internal class SchedulerPriorityQueue
    {
        internal const string ThreatScanCommandName = "command.threat.scan";
        internal const string AssetScanCommandName = "command.asset.refresh";
        internal const string AssetPatchCommandName = "command.asset.patch";
        internal const string AssetUpdateCommandName = "command.asset.updatesoftware";

        /// <summary>
        /// The set of command names this queue can group; Enqueue silently drops any trigger whose
        /// command is not one of these four.
        /// </summary>
        internal static HashSet<string> SupportedCommands = new HashSet<string>
        {
            ThreatScanCommandName,
            AssetScanCommandName,
            AssetPatchCommandName,
            AssetUpdateCommandName
        };

        /// <summary>
        /// Set only by GetNextTriggerToResume when a call finds no trigger left in any eligible
        /// group; never reset, so once true it stays true for the life of this instance.
        /// </summary>
        internal bool _allGroupsAreProcessed;

        /// <summary>
        /// A list of processed commands. This allows us to exclude commands
        /// that have already been been prioritized Or the command had no
        /// scheduled triggers.
        /// </summary>
        private HashSet<string> _processedCommands = new HashSet<string>();

        /// <summary>
        /// Lists of prioritized triggers, one list per priority grouping.
        /// </summary>
        private List<TriggerInfo> _threatScanSuspendedTriggers = new List<TriggerInfo>();
        private List<TriggerInfo> _assetScanSuspendedTriggers = new List<TriggerInfo>();
        private List<TriggerInfo> _assetPatchSuspendedTriggers = new List<TriggerInfo>();
        private List<TriggerInfo> _assetUpdateSuspendedTriggers = new List<TriggerInfo>();

        /// <summary>
        /// Gets a list of all queued triggers.
        /// </summary>
        internal IEnumerable<TriggerInfo> AllTriggers
        {
            get
            {
                // Enumerates in priority order, threat scans first; each group keeps the order
                // triggers were enqueued, not fire-time order.
                foreach (var trigger in _threatScanSuspendedTriggers)
                {
                    yield return trigger;
                }
                foreach (var trigger in _assetScanSuspendedTriggers)
                {
                    yield return trigger;
                }
                foreach (var trigger in _assetPatchSuspendedTriggers)
                {
                    yield return trigger;
                }
                foreach (var trigger in _assetUpdateSuspendedTriggers)
                {
                    yield return trigger;
                }
            }
        }

        /// <summary>
        /// Returns true when all of the command groups have been processed.
        ///
        /// The use of _allGroupsAreProcessed makes no sense on the surface
        /// but since we don't actually call GetNextTriggerToResume()
        /// until we need another and the most recent command may have queued
        /// triggers.
        /// </summary>
        internal bool AllGroupsAreProcessed
        {
            get { return _allGroupsAreProcessed; }
        }

        /// <summary>
        /// Returns the count of groups that contain trigger - informational only
        /// </summary>
        internal int GroupsToPrioritize
        {
            get
            {
                // Counts non-empty groups, not triggers: two threat scans and one patch give 2.
                var returnValue = (_threatScanSuspendedTriggers.Count > 0 ? 1 : 0) +
                (_assetScanSuspendedTriggers.Count > 0 ? 1 : 0) +
                (_assetPatchSuspendedTriggers.Count > 0 ? 1 : 0) +
                (_assetUpdateSuspendedTriggers.Count > 0 ? 1 : 0);

                return returnValue;
            }
        }

        /// <summary>
        /// Adds a trigger to the appropriate prioritized list.
        /// </summary>
        /// <param name="triggerInfo"></param>
        internal void Enqueue(TriggerInfo triggerInfo)
        {
            // Matching is case-insensitive, so "Command.Threat.Scan" lands in the threat scan
            // group; a null or unknown name matches nothing and the trigger is dropped.
            if (string.Equals(triggerInfo.CommandName, ThreatScanCommandName, StringComparison.OrdinalIgnoreCase))
            {
                _threatScanSuspendedTriggers.Add(triggerInfo);
            }
            else if (string.Equals(triggerInfo.CommandName, AssetScanCommandName, StringComparison.OrdinalIgnoreCase))
            {
                _assetScanSuspendedTriggers.Add(triggerInfo);
            }
            else if (string.Equals(triggerInfo.CommandName, AssetPatchCommandName, StringComparison.OrdinalIgnoreCase))
            {
                _assetPatchSuspendedTriggers.Add(triggerInfo);
            }
            else if (string.Equals(triggerInfo.CommandName, AssetUpdateCommandName, StringComparison.OrdinalIgnoreCase))
            {
                _assetUpdateSuspendedTriggers.Add(triggerInfo);
            }
        }

        /// <summary>
        /// Returns the next trigger to resume.
        ///
        /// We stages the triggers to maintain the order of priority
        /// based on the completed command name. If we haven't yet
        /// executed a command type, we go ahead and add it to the stage.
        /// If we've already completed a given command type, we do not
        /// stage it.
        ///
        /// Every command must be executed once, but not all commands
        /// represent a priority group, e.g. upgrades do not trigger a
        /// priority order.
        /// </summary>
        /// <param name="completedCommandName"></param>
        /// <returns></returns>
        internal TriggerInfo GetNextTriggerToResume(string completedCommandName)
        {
            // Never null as written, so the null check below does not run; an empty stack falls
            // through to the end and marks every group processed.
            var triggerListsToEvaluate = GetUnprocessedGroups(completedCommandName);

            // all triggers are processed at this point
            // this covers the case where all schedules have completed at least once
            if (triggerListsToEvaluate == null)
            {
                return null;
            }

            TriggerInfo nextTriggerToFire = null;
            // Groups pop highest priority first, so a lower group is only consulted when every
            // higher eligible group is empty.
            while (triggerListsToEvaluate.Count > 0 && nextTriggerToFire == null)
            {
                // The earliest time is reset per group, so the pick is the earliest trigger within
                // the first non-empty group, not across groups.
                var timeFireTime = DateTimeOffset.MaxValue;
                var triggerList = triggerListsToEvaluate.Pop();
                foreach (var trigger in triggerList)
                {
                    // Using <= means that on equal fire times the later trigger in the list wins.
                    if (trigger.NextFireTime <= timeFireTime)
                    {
                        timeFireTime = trigger.NextFireTime;
                        nextTriggerToFire = trigger;
                    }
                }

                // Removing the pick from its group list is what stops the same trigger being
                // returned on the next call.
                if (nextTriggerToFire != null)
                {
                    // only remove from the list stack
                    triggerList.Remove(nextTriggerToFire);
                }
            }

            // all triggers are being query and no more are available
            // this covers the case where no schedules have been seen yet
            if (nextTriggerToFire == null)
            {
                // Reached also when the eligible groups exist but are all empty, e.g. after an
                // asset patch completes with no updates queued.
                _allGroupsAreProcessed = true;
                return null;
            }
            return nextTriggerToFire;
        }

        /// <summary>
        /// Used to indicate that a command completed without the need to peek at the queue
        /// </summary>
        /// <param name="completedCommandName"></param>
        internal void CommandCompletedWithoutPriority(string completedCommandName)
        {
            // Only records the name; a later GetUnprocessedGroups call then skips this command's
            // group, so its remaining triggers are never resumed through this queue.
            _processedCommands.Add(completedCommandName);
        }

        /// <summary>
        /// This is where we check to see if we should stage
        /// a group for processing.
        /// </summary>
        /// <param name="completedCommandName"></param>
        /// <returns></returns>
        private Stack<List<TriggerInfo>> GetUnprocessedGroups(string completedCommandName)
        {
            // The stack that returns the trigger lists.
            Stack<List<TriggerInfo>> triggerListsToEvaluate = new Stack<List<TriggerInfo>>();

            // Null is added to the set too, which is harmless since no group check looks for it.
            _processedCommands.Add(completedCommandName);
            // A null completed command means start-up: all four groups are stacked, threat scan
            // pushed last so it pops first.
            if (completedCommandName == null)
            {
                // we are just starting, we can queue all the commands
                triggerListsToEvaluate.Push(_assetUpdateSuspendedTriggers);
                triggerListsToEvaluate.Push(_assetPatchSuspendedTriggers);
                triggerListsToEvaluate.Push(_assetScanSuspendedTriggers);
                triggerListsToEvaluate.Push(_threatScanSuspendedTriggers);
            }
            // if the completedCommandName is not supported
            // and there are no trigger available, we'll still
            // return any list without committing to process
            // this can happen if we start and do not have a threatScan command
            else if (string.Equals(completedCommandName, ThreatScanCommandName, StringComparison.OrdinalIgnoreCase))
            {
                // After a threat scan only lower groups are stacked; the threat scan group is
                // never offered again by this path.
                if (!_processedCommands.Contains(AssetUpdateCommandName))
                {
                    triggerListsToEvaluate.Push(_assetUpdateSuspendedTriggers);
                }
                if (!_processedCommands.Contains(AssetPatchCommandName))
                {
                    triggerListsToEvaluate.Push(_assetPatchSuspendedTriggers);
                }
                if (!_processedCommands.Contains(AssetScanCommandName))
                {
                    triggerListsToEvaluate.Push(_assetScanSuspendedTriggers);
                }
            }
            else if (string.Equals(completedCommandName, AssetScanCommandName, StringComparison.OrdinalIgnoreCase))
            {
                // Each completion stacks only groups strictly below it that have not yet
                // completed, so priority only moves downward.
                if (!_processedCommands.Contains(AssetUpdateCommandName))
                {
                    triggerListsToEvaluate.Push(_assetUpdateSuspendedTriggers);
                }
                if (!_processedCommands.Contains(AssetPatchCommandName))
                {
                    triggerListsToEvaluate.Push(_assetPatchSuspendedTriggers);
                }
            }
            else if (string.Equals(completedCommandName, AssetPatchCommandName, StringComparison.OrdinalIgnoreCase))
            {
                // A software update completion, or any unrecognised name, stacks nothing and so
                // ends with AllGroupsAreProcessed set.
                if (!_processedCommands.Contains(AssetUpdateCommandName))
                {
                    triggerListsToEvaluate.Push(_assetUpdateSuspendedTriggers);
                }
            }
            return triggerListsToEvaluate;
        }
    }
}
