/*
 * Keeps one Windows Task Scheduler task in step with the earliest upcoming backup job, so the
 * machine wakes and relaunches the running executable at that time. Init reads the existing task's
 * trigger into a cached field. UpdateWakeupTaskSchedule then compares the earliest job time with
 * that cache and either deletes the task, leaves it alone or re-registers it. The task lives under
 * a fixed folder and name, and scheduler exceptions are logged rather than thrown. The only
 * instance is a lazily built singleton.
 */
using BackItUp.NLogger;
using NorveTor.Models;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Diagnostics;
using System.Linq;

namespace NorveTor.TaskScheduler
{
    public sealed class TaskScheduleManager
    {
        /// <summary>
        /// Private so that Nested is the sole creator. The logger is assigned here, before any
        /// method can use it.
        /// </summary>
        private TaskScheduleManager()
        {
            _logger = LogManager.GetLogger(LOG_TAG);
        }

        public const string TASK_DESCRIPTION = "BIU auto runner";
        public const string TASK_FOLDERNAME = "Ellemex";
        public const string TASK_NAME = "BackItUp Schedule Backup";
        private const string LOG_TAG = "TaskScheduleManager";

        /// <summary>
        /// Cached start time of the registered task. MinValue or default means none is known, and
        /// UpdateWakeupTaskSchedule compares against this value to skip redundant registrations.
        /// </summary>
        private DateTime triggerTime = DateTime.MinValue;

        public string CurrentAppFullPath
        {
            get
            {
                // Main module path of the running process, used as the task's action so the
                // scheduler relaunches this same app.
                return Process.GetCurrentProcess().MainModule.FileName;
            }
        }

        private ILog _logger;

        public void Init()
        {
            // Call before the first UpdateWakeupTaskSchedule. Otherwise the cache stays MinValue
            // and an unchanged task gets re-registered once.
            triggerTime = GetWakeupTriggerTimeFromSystemTaskSchedule();
        }

        public void Uninit()
        {

        }
        
        /// <summary>
        /// Finds the named folder under the root, then the named task that has at least one
        /// trigger, and returns that first trigger's StartBoundary. Returns MinValue if the folder,
        /// task or trigger is missing, or if the scheduler throws.
        /// </summary>
        public DateTime GetWakeupTriggerTimeFromSystemTaskSchedule()
        {
            DateTime taskTime = DateTime.MinValue;
            try
            {
                using (TaskService ts = new TaskService())
                {
                    foreach (TaskFolder f in ts.RootFolder.SubFolders)
                    {
                        if (f.Name.CompareTo(TASK_FOLDERNAME) == 0)
                        {
                            foreach (Microsoft.Win32.TaskScheduler.Task t in f.Tasks)
                            {
                                if (t.Name.CompareTo(TASK_NAME) == 0
                                    && t.Definition.Triggers.Count > 0) 
                                {
                                    taskTime = t.Definition.Triggers.First().StartBoundary;
                                    break;
                                }
                            }
                            // Stops after the first matching folder, whether or not the task was
                            // found in it.
                            break;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                taskTime = DateTime.MinValue;
                _logger.Info("GetWakeupTriggerTimeFromSystemTaskSchedule exception", ex);
            }

            return taskTime;
        }

        public void UpdateWakeupTaskSchedule()
        {
            if (DataManager.UIJobManagerInstance == null) return;

            DateTime nextRunTime = DateTime.MaxValue;

            // Takes the earliest NextRunTime and skips null jobs and jobs whose time is default or
            // MaxValue. For example, 10:00, MaxValue and 09:30 give 09:30.
            foreach (BackupJob job in DataManager.UIJobManagerInstance.BackupJobList)
            {
                if (job == null) continue;
                if (job.NextRunTime == default(DateTime)) continue;
                if (job.NextRunTime == DateTime.MaxValue) continue;

                if (job.NextRunTime.CompareTo(nextRunTime) < 0)
                {
                    nextRunTime = job.NextRunTime;
                }
            }

            if (nextRunTime == DateTime.MaxValue)
            {// No valid job. Remove wakeup task if it is exist.
                RemoveWakeupTask();
                // Clearing the cache makes the next valid job register a task again, even if its
                // time equals the old trigger.
                triggerTime = default(DateTime);
                return;
            }

            if (nextRunTime == triggerTime)
            {// Trigger time is the same as current trigger. No need to update.
                return;
            }

            // The cache changes only on success, so a failed registration is retried on the next
            // call.
            if(CreateOrUpdateWakeupTask(nextRunTime))
            {
                triggerTime = nextRunTime;
            }
        }

        /// <summary>
        /// Remove wakeup task in system TaskScheduler
        /// </summary>
        public void RemoveWakeupTask()
        {
            // Deletes the task only when both the folder and the task exist, and leaves the folder
            // in place. Errors are logged, not thrown.
            try
            {
                using (TaskService ts = new TaskService())
                {
                    TaskFolder folder = null;
                    if (ts.RootFolder.SubFolders.Exists(TASK_FOLDERNAME))
                    {
                        folder = ts.GetFolder(TASK_FOLDERNAME);
                    }

                    if (folder != null && folder.Tasks.Exists(TASK_NAME))
                    {
                        folder.DeleteTask(TASK_NAME, true);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Info("RemoveWakeupTask exception", ex);
            }
        }

        /// <summary>
        /// Create or Update wakeup task in system TaskScheduler
        /// </summary>
        /// <param name="specifiedTime">Trigger time</param>
        public bool CreateOrUpdateWakeupTask(DateTime specifiedTime)
        {
            // Returns false if registration yields null or any step throws. Registering under the
            // same name replaces an existing task, so this serves for both create and update.
            bool createSuccess = true;

            try
            {
                using (TaskService ts = new TaskService())
                {
                    // Create a new task definition and assign properties
                    TaskDefinition td = ts.NewTask();
                    td.RegistrationInfo.Description = TASK_DESCRIPTION;
                    // The task wakes the machine, runs late if the time was missed while off,
                    // stops on battery, and cannot be hard-terminated.
                    td.Settings.RunOnlyIfIdle = false;
                    td.Settings.RunOnlyIfNetworkAvailable = false;
                    td.Settings.StopIfGoingOnBatteries = true;
                    td.Settings.StartWhenAvailable = true;
                    td.Settings.WakeToRun = true;
                    td.Settings.Enabled = true;
                    td.Settings.AllowHardTerminate = false;
                    td.Settings.IdleSettings.StopOnIdleEnd = false;

                    // Create a trigger that will fire once at specified time
                    TriggerCollection tc = td.Triggers;
                    // A single one-shot time trigger, so each new job time needs a fresh
                    // registration.
                    TimeTrigger trigger = new TimeTrigger();
                    trigger.StartBoundary = specifiedTime;
                    trigger.Enabled = true;
                    tc.Add(trigger);

                    // Create an action that will launch our app
                    td.Actions.Add(new ExecAction(CurrentAppFullPath, null, null));

                    // Get folder in system task scheduler.
                    TaskFolder folder = null;
                    if (ts.RootFolder.SubFolders.Exists(TASK_FOLDERNAME))
                    {// Use existing folder.
                        folder = ts.GetFolder(TASK_FOLDERNAME);
                    }

                    // The folder is created only when missing, and later calls reuse it.
                    if(folder == null)
                    {// Create new folder.
                        folder = ts.RootFolder.CreateFolder(TASK_FOLDERNAME);
                    }

                    // Create wakeup task in system task scheduler
                    var newTask = folder.RegisterTaskDefinition(TASK_NAME, td);
                    if(newTask == null)
                    {
                        createSuccess = false;
                    }
                }
            }
            catch (Exception ex)
            {
                createSuccess = false;
                _logger.Info("CreateOrUpdateWakeupTask exception", ex);
            }

            return createSuccess;
        }

        /// <summary>
        /// Lazy singleton: Nested's static field is initialized on the first read of Instance.
        /// </summary>
        public static TaskScheduleManager Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        private class Nested
        {
            /// <summary>
            /// An explicit static constructor keeps the type from being marked beforefieldinit, so
            /// the instance is built only on first access.
            /// </summary>
            static Nested() { }
            internal static readonly TaskScheduleManager instance = new TaskScheduleManager();
        }
    }
}
