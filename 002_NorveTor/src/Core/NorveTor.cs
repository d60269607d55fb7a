/*
 * Runs backup and restore jobs one at a time on a single background worker thread. AddJob builds
 * and initialises one runner per job id; ForceStart queues a runner and stops the current run; the
 * worker wakes on a signal or every two seconds, takes forced runners first and then ready ones in
 * round-robin order. Runners report start and end through IJobRunnerStatusCallback, where the
 * engine updates job status, drops finished restores and refreshes the system wake-up task. One
 * lock guards the runner lists and the running runner, and a second lock serialises wake-up task
 * updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BackItUp.NLogger;
using NorveTor.Event;
using NorveTor.Models;
using NorveTor.Runner;
using NorveTor.TaskScheduler;

namespace NorveTor.Core
{
    /// <summary>
    /// The engine's public face; the singleton NorveTor implements it.
    /// </summary>
    public interface INorveTor
    {
        event ShowDialogEventHandler ShowDialog;
        event JobRunningStateChangedEventHandler JobRunningStateChanged;
        bool IsAppExit { get; set; }
        Job RunningJob { get; }
        void ForceStart(Job job);
        void ForceStop(Job job);
        void AddJob(Job job);
        void RemoveJob(Job job);
        bool UpdateJob(Job job);
        bool Active(Job job);
        bool Deactive(Job job);
        void Destory();
        void StartScheduler(bool supportScheduleBackup);
    }

    /// <summary>
    /// The engine: one runner a job, one job running at a time on the engine's worker thread.
    /// Forced starts run whether or not the scheduler was started; the scheduler starts jobs that
    /// report ready only after StartScheduler.
    /// </summary>
    public class NorveTor : INorveTor, IJobRunnerStatusCallback
    {
        /// <summary>
        /// Milliseconds the worker waits for a signal before checking readiness anyway.
        /// </summary>
        private const int SchedulerInterval = 2000;
        private static readonly NorveTor instance = new NorveTor();

        /// <summary>
        /// Guards _runners, _forcedRunners, _removedWhileRunning, _runningRunner and the worker
        /// fields; Init and Run of a runner happen outside it.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Serialises calls to the task scheduler, which come from caller threads as well as from
        /// the worker.
        /// </summary>
        private readonly object _wakeupLock = new object();
        /// <summary>
        /// One runner per job id; a later AddJob for the same id replaces it.
        /// </summary>
        private readonly Dictionary<string, JobRunner> _runners = new Dictionary<string, JobRunner>();
        /// <summary>
        /// First-in first-out queue of runners that run next whatever their readiness; ForceStart
        /// keeps each runner in it at most once.
        /// </summary>
        private readonly List<JobRunner> _forcedRunners = new List<JobRunner>();
        /// <summary>
        /// Runners removed or replaced while they ran; they are stopped at once but uninitialised
        /// only in OnJobEnd.
        /// </summary>
        private readonly List<JobRunner> _removedWhileRunning = new List<JobRunner>();
        /// <summary>
        /// Auto-reset, so each Set releases one wait of the worker; several Sets made during a run
        /// collapse into one early wake-up.
        /// </summary>
        private readonly AutoResetEvent _wakeUp = new AutoResetEvent(false);
        private readonly ILog _logger = LogHelper.DefaultLogger;
        private Thread _worker;
        private bool _isWorkerExit;
        private bool _isSchedulerStarted;
        private bool _supportScheduleBackup;
        /// <summary>
        /// The runner in progress, null between runs; RunningJob reads it without the lock.
        /// </summary>
        private JobRunner _runningRunner;

        public event ShowDialogEventHandler ShowDialog;
        public event JobRunningStateChangedEventHandler JobRunningStateChanged;

        public static NorveTor Instance
        {
            get { return instance; }
        }

        private NorveTor()
        {
        }

        public bool IsAppExit { get; set; }

        public Job RunningJob
        {
            get
            {
                // Copied to a local so a concurrent reset to null cannot fall between the check
                // and the Job read.
                JobRunner runner = _runningRunner;
                return runner != null ? runner.Job : null;
            }
        }

        public void AddJob(Job job)
        {
            // A job whose runner cannot be built is only logged and never scheduled.
            JobRunner runner = JobRunnerBuilder.Build(job);
            if (runner == null)
            {
                _logger.DebugFormat("NorveTor.AddJob: no runner for {0}", job);
                return;
            }
            var dispatcher = new EventDispatcher();
            dispatcher.ShowDialog += OnShowDialog;
            // When the dispatcher finishes, the worker wakes early to re-check readiness.
            dispatcher.DispatchFinished += (sender, e) => _wakeUp.Set();
            lock (_lock)
            {
                JobRunner old;
                // A runner already listed for this id is removed first; a running one is stopped
                // and parked until OnJobEnd.
                if (_runners.TryGetValue(job.JobID, out old))
                {
                    RemoveRunner(old);
                    _runners.Remove(job.JobID);
                }
            }
            // Initialised before it is listed, so the scheduler never runs a runner half set up.
            runner.Init(dispatcher, this);
            lock (_lock)
            {
                // Between the two locks the id has no runner at all, so the scheduler can pick
                // neither the old nor the new one.
                _runners[job.JobID] = runner;
                EnsureWorker();
            }
            // Read without the lock; the wake-up task is refreshed only once the scheduler has
            // started.
            if (_isSchedulerStarted)
            {
                UpdateWakeupTask();
            }
        }

        public void RemoveJob(Job job)
        {
            lock (_lock)
            {
                JobRunner runner;
                if (_runners.TryGetValue(job.JobID, out runner))
                {
                    _runners.Remove(job.JobID);
                    RemoveRunner(runner);
                }
            }
            if (_isSchedulerStarted)
            {
                UpdateWakeupTask();
            }
        }

        public bool UpdateJob(Job job)
        {
            lock (_lock)
            {
                JobRunner runner;
                // A job that is running now is not replaced and the result is false; otherwise
                // updating is AddJob, which rebuilds the runner.
                if (_runners.TryGetValue(job.JobID, out runner) && runner == _runningRunner)
                {
                    return false;
                }
            }
            AddJob(job);
            return true;
        }

        public bool Active(Job job)
        {
            lock (_lock)
            {
                // A known job only wakes the worker to re-check readiness; an unknown one is
                // added, and the result is true either way.
                if (_runners.ContainsKey(job.JobID))
                {
                    _wakeUp.Set();
                    return true;
                }
            }
            AddJob(job);
            return true;
        }

        /// <summary>
        /// Same steps as ForceStop, and true whether or not the job was known.
        /// </summary>
        public bool Deactive(Job job)
        {
            lock (_lock)
            {
                JobRunner runner;
                if (_runners.TryGetValue(job.JobID, out runner))
                {
                    // Drops any pending forced start and stops the runner, which stays listed.
                    _forcedRunners.Remove(runner);
                    runner.Stop(false);
                }
            }
            return true;
        }

        /// <summary>Runs the job next, stopping another running job for it.</summary>
        public void ForceStart(Job job)
        {
            lock (_lock)
            {
                JobRunner runner;
                if (!_runners.TryGetValue(job.JobID, out runner))
                {
                    _logger.DebugFormat("NorveTor.ForceStart: job not added {0}", job);
                    return;
                }
                // Starting the running job or one already queued does nothing, so repeated calls
                // queue no runner twice.
                if (runner == _runningRunner || _forcedRunners.Contains(runner))
                {
                    return;
                }
                _forcedRunners.Add(runner);
                if (_runningRunner != null)
                {
                    // The current run is stopped with true, where ForceStop and Deactive pass
                    // false; the worker takes the forced runner once that run returns.
                    _runningRunner.Stop(true);
                }
                // Forced starts start the worker even when StartScheduler was never called.
                EnsureWorker();
            }
            _wakeUp.Set();
        }

        public void ForceStop(Job job)
        {
            lock (_lock)
            {
                JobRunner runner;
                if (_runners.TryGetValue(job.JobID, out runner))
                {
                    _forcedRunners.Remove(runner);
                    runner.Stop(false);
                }
            }
        }

        public void StartScheduler(bool supportScheduleBackup)
        {
            lock (_lock)
            {
                // Cleared because the picker takes nothing from the schedule while IsAppExit is
                // set.
                IsAppExit = false;
                _supportScheduleBackup = supportScheduleBackup;
                _isSchedulerStarted = true;
                EnsureWorker();
            }
            // Initialised outside the lock; the signal then makes the worker pick at once rather
            // than after up to two seconds.
            TaskScheduleManager.Instance.Init();
            _wakeUp.Set();
        }

        /// <summary>Stops the running job, ends the worker and drops every runner.</summary>
        public void Destory()
        {
            Thread worker;
            lock (_lock)
            {
                // The worker checks this flag under the lock after each wake-up, so it ends once
                // the current run returns.
                _isWorkerExit = true;
                _isSchedulerStarted = false;
                _forcedRunners.Clear();
                if (_runningRunner != null)
                {
                    _runningRunner.Stop(false);
                }
                // Taken and cleared under the lock, so a later EnsureWorker starts a fresh thread.
                worker = _worker;
                _worker = null;
            }
            _wakeUp.Set();
            // If Destory runs on the worker thread itself, joining it would never return, so the
            // join is skipped.
            if (worker != null && worker != Thread.CurrentThread)
            {
                worker.Join();
            }
            lock (_lock)
            {
                // Runners are uninitialised only after the worker has ended, so none of them is
                // still in Run.
                foreach (JobRunner runner in _runners.Values.ToList())
                {
                    runner.Uninit();
                }
                _runners.Clear();
                _removedWhileRunning.Clear();
            }
        }

        #region worker

        private void EnsureWorker()
        {
            // Called with _lock held; a null _worker means none was started or Destory detached
            // it.
            if (_worker == null)
            {
                _isWorkerExit = false;
                // A background thread, so it does not keep the process alive at exit.
                _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "NorveTor" };
                _worker.Start();
            }
        }

        private void WorkerLoop()
        {
            // last sets where the round-robin scan starts; isAfterRun tells the picker that last
            // has just finished.
            JobRunner last = null;
            bool isAfterRun = false;
            while (true)
            {
                // Returns on a signal or after SchedulerInterval; either way the loop picks again.
                _wakeUp.WaitOne(SchedulerInterval);
                JobRunner next;
                lock (_lock)
                {
                    if (_isWorkerExit)
                    {
                        return;
                    }
                    next = PickNextRunner(last, isAfterRun);
                    // Set under the same lock as the pick, so ForceStart and UpdateJob see the
                    // runner as running before Run begins.
                    _runningRunner = next;
                }
                // After an idle pass this turns false, so the job that ran last becomes eligible
                // again.
                isAfterRun = next != null;
                if (next == null)
                {
                    continue;
                }
                last = next;
                try
                {
                    // Run blocks the loop; its exceptions are logged so one failing job cannot end
                    // the worker.
                    next.Run();
                }
                catch (Exception ex)
                {
                    _logger.Error("NorveTor run " + next.Job, ex);
                }
                lock (_lock)
                {
                    // Cleared here as well as in OnJobEnd, so the field is null after every run.
                    _runningRunner = null;
                }
                // Signals itself so the next pick happens at once rather than after the interval.
                _wakeUp.Set();
            }
        }

        /// <summary>
        /// Forced jobs first; then, once the scheduler runs, the first ready job after the one run
        /// last. The job that just ended is not started again in the pass right after its run.
        /// </summary>
        private JobRunner PickNextRunner(JobRunner last, bool isAfterRun)
        {
            // Forced runners skip IsReadyToStart and ignore the scheduler and exit flags.
            if (_forcedRunners.Count > 0)
            {
                JobRunner forced = _forcedRunners[0];
                _forcedRunners.RemoveAt(0);
                return forced;
            }
            // Before StartScheduler, or while the app is exiting, only forced runs happen.
            if (!_isSchedulerStarted || IsAppExit)
            {
                return null;
            }
            List<JobRunner> runners = _runners.Values.ToList();
            // Round-robin: the scan starts just after last, and IndexOf gives -1 for a null or
            // removed last so the scan starts at the first runner; with [A, B, C] and last B, the
            // order is C, A, B.
            int first = runners.IndexOf(last) + 1;
            foreach (JobRunner runner in runners.Skip(first).Concat(runners.Take(first)))
            {
                // With scheduled backup off only restore jobs are considered; && binds tighter
                // than ||, so the just-finished runner is skipped in either mode.
                if (!_supportScheduleBackup && runner.Job.Type != JobType.Restore || (isAfterRun && runner == last))
                {
                    continue;
                }
                // A readiness check that throws is logged and the scan goes on with the next
                // runner.
                try
                {
                    if (runner.IsReadyToStart())
                    {
                        return runner;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("NorveTor IsReadyToStart " + runner.Job, ex);
                }
            }
            return null;
        }

        private void RemoveRunner(JobRunner runner)
        {
            _forcedRunners.Remove(runner);
            // A running runner is not uninitialised under its run: it is stopped and parked so
            // OnJobEnd can uninit it when Run returns.
            if (runner == _runningRunner)
            {
                runner.Stop(false);
                _removedWhileRunning.Add(runner);
            }
            else
            {
                runner.Uninit();
            }
        }

        #endregion

        /// <summary>
        /// Forwards a runner's dialog request; the sender is the runner's dispatcher.
        /// </summary>
        private void OnShowDialog(object sender, ShowDialogEventArgs e)
        {
            ShowDialog?.Invoke(sender, e);
        }

        #region IJobRunnerStatusCallback

        public void OnJobIndexingCompleted(JobRunner jbr)
        {
            // Finished indexing may make the job ready, so the worker re-checks at once.
            _wakeUp.Set();
        }

        public void OnJobStart(JobRunner jbr)
        {
            _logger.InfoFormat("Job started: {0}", jbr.Job);
            // The status is updated before listeners hear of the state change.
            jbr.Job.JobStatus.OnStart();
            JobRunningStateChanged?.Invoke(this, jbr.Job);
        }

        /// <summary>
        /// Saves the job (through its status), updates the wake-up task and drops the runner of a
        /// restore, which is never listed, or of a job removed while it ran.
        /// </summary>
        public void OnJobEnd(JobRunner jbr)
        {
            _logger.InfoFormat("Job ended: {0}, {1}", jbr.Job, jbr.Job.Error != null ? jbr.Job.Error.ErrorCode.ToString() : string.Empty);
            bool isDropped;
            lock (_lock)
            {
                _runningRunner = null;
                // True only for a runner removed or replaced during its run.
                isDropped = _removedWhileRunning.Remove(jbr);
                JobRunner current;
                // A restore runner is dropped after one run, but only while it is still the listed
                // runner for its id; a replaced one is in _removedWhileRunning instead.
                if (jbr.Job.Type == JobType.Restore && _runners.TryGetValue(jbr.Job.JobID, out current) && current == jbr)
                {
                    _runners.Remove(jbr.Job.JobID);
                    isDropped = true;
                }
            }
            // Done outside the lock, before the runner is uninitialised.
            jbr.Job.JobStatus.OnEnd();
            if (isDropped)
            {
                jbr.Uninit();
            }
            JobRunningStateChanged?.Invoke(this, jbr.Job);
            // Refreshed after every run, since the earliest next run may have moved.
            UpdateWakeupTask();
        }

        /// <summary>Keeps the system wake-up task at the earliest next run of the jobs.</summary>
        private void UpdateWakeupTask()
        {
            // Failures are logged and not thrown, so a job end or AddJob does not fail because of
            // the wake-up task.
            try
            {
                lock (_wakeupLock)
                {
                    TaskScheduleManager.Instance.UpdateWakeupTaskSchedule();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("UpdateWakeupTaskSchedule", ex);
            }
        }

        public void OnJobInit(JobRunner jbr)
        {
            _logger.DebugFormat("Runner init: {0}", jbr.Job);
        }

        public void OnJobUninit(JobRunner jbr)
        {
            _logger.DebugFormat("Runner uninit: {0}", jbr.Job);
        }

        #endregion
    }
}
