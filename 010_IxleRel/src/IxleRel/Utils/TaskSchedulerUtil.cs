/*
 * Manages one Windows Task Scheduler entry, identified by the name given to the constructor. It
 * can test whether a task of that name exists, bring an existing task's settings to fixed values,
 * register a new disabled health-check task, and delete the task. Each operation opens its own
 * TaskService connection and disposes of it before returning, so no scheduler state is held
 * between calls. Failures are caught and logged rather than thrown, so callers see false or no
 * effect.
 */
using log4net;
using Microsoft.Win32.TaskScheduler;
using System;
using System.IO;
using System.Linq;

namespace IxleRel.Utils
{
    internal class TaskSchedulerUtil
    {
        /// <summary>
        /// TaskExists and UpdateTask compare this against each task's Name across folders, while
        /// CreateTask and DeleteTask use it as a path in the root folder.
        /// </summary>
        private readonly string _taskName;
        private static readonly ILog _log = LogManager.GetLogger(typeof(TaskSchedulerUtil).Name);

        internal TaskSchedulerUtil(string taskName)
        {
            _taskName = taskName;
        }

        internal bool TaskExists
        {
            get
            {
                bool taskExists = false;
                try
                {
                    using (TaskService taskService = new TaskService())
                    {
                        // AllTasks includes subfolders, so a task with the same name in another
                        // folder also counts.
                        taskExists = taskService.RootFolder.AllTasks.Any(t => t.Name == _taskName);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("Could not check if scheduled task exists: " + _taskName, ex);
                }
                // Stays false when the scheduler cannot be queried, so an error looks the same as
                // a missing task.
                return taskExists;
            }
        }

        /// <summary>
        /// Returns true only when at least one setting differed and the changes were registered.
        /// Returns false when the task is absent, already matches, or any step throws.
        /// </summary>
        internal bool UpdateTask()
        {
            bool isUpdated = false;

            try
            {
                using (TaskService taskService = new TaskService())
                {
                    Task task = taskService.RootFolder.AllTasks.FirstOrDefault(t => t.Name == _taskName);

                    if (task != null)
                    {
                        if (task.Definition.Settings.Enabled)
                        {
                            task.Definition.Settings.Enabled = false;
                            isUpdated = true;
                            _log.Debug($"The {_taskName} task has been disabled");
                        }

                        if (task.Definition.Settings.MultipleInstances != TaskInstancesPolicy.IgnoreNew)
                        {
                            task.Definition.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
                            isUpdated = true;
                        }

                        if (task.Definition.Settings.ExecutionTimeLimit != TimeSpan.FromSeconds(30))
                        {
                            task.Definition.Settings.ExecutionTimeLimit = TimeSpan.FromSeconds(30);
                            isUpdated = true;
                        }

                        if (task.Definition.Settings.WakeToRun)
                        {
                            task.Definition.Settings.WakeToRun = false;
                            isUpdated = true;
                        }

                        // Writes back only when something changed. For example, a task that is
                        // already disabled, ignores new instances, has a 30-second limit and does
                        // not wake the machine returns false without calling RegisterChanges.
                        if (isUpdated)
                        {
                            task.RegisterChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The flag may already be true when RegisterChanges throws, so it is reset here
                // and a failed save is not reported as an update.
                isUpdated = false;
                _log.Error("Could not update the scheduled task: " + _taskName, ex);
            }

            return isUpdated;
        }

        internal void CreateTask()
        {
            try
            {
                using (TaskService taskService = new TaskService())
                {
                    TaskDefinition task = taskService.NewTask();

                    task.RegistrationInfo.Author = "Draberia";
                    task.RegistrationInfo.Description = "Verifies if the IxleRel service is up and running properly.";

                    // Fires five minutes after boot and then every five minutes; the zero duration
                    // in the RepetitionPattern makes the repetition continue indefinitely.
                    task.Triggers.Add(new BootTrigger
                    {
                        Delay = TimeSpan.FromMinutes(5),
                        Repetition = new RepetitionPattern(TimeSpan.FromMinutes(5), TimeSpan.Zero, false)
                    });

                    // Applies the same five-minute delay and repetition, starting from when the
                    // task is registered.
                    task.Triggers.Add(new RegistrationTrigger
                    {
                        Delay = TimeSpan.FromMinutes(5),
                        Repetition = new RepetitionPattern(TimeSpan.FromMinutes(5), TimeSpan.Zero, false)
                    });

                    // Runs under the SYSTEM service account with the highest run level, so no
                    // stored password is involved.
                    task.Principal.UserId = "SYSTEM";
                    task.Principal.LogonType = TaskLogonType.ServiceAccount;
                    task.Principal.RunLevel = TaskRunLevel.Highest;

                    task.Settings.DisallowStartIfOnBatteries = false;
                    task.Settings.StopIfGoingOnBatteries = false;
                    task.Settings.AllowDemandStart = true;
                    task.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
                    task.Settings.ExecutionTimeLimit = TimeSpan.FromSeconds(30);
                    task.Settings.WakeToRun = false;
                    // Enabled, MultipleInstances, ExecutionTimeLimit and WakeToRun here match the
                    // values UpdateTask enforces on an existing task.
                    task.Settings.Enabled = false;

                    // The executable path is resolved against the application's base directory at
                    // creation time and stored as an absolute path in the task.
                    task.Actions.Add(new ExecAction(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserAgent", "EACmd.exe"), "-healthcheck"));

                    taskService.RootFolder.RegisterTaskDefinition(_taskName, task);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Could not create scheduled task: " + _taskName, ex);
            }
        }

        internal void DeleteTask()
        {
            try
            {
                using (TaskService taskService = new TaskService())
                {
                    // Because exceptionOnNotExists is set, a missing task throws and is logged as
                    // an error like any other failure.
                    taskService.RootFolder.DeleteTask(_taskName, exceptionOnNotExists: true);
                }
            }
            catch (Exception ex)
            {
                _log.Error($"Could not delete scheduled task: {_taskName}.", ex);
            }
        }
    }
}
