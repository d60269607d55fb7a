/*
 * Contract for a job's live status, which reports changes through INotifyPropertyChanged. A
 * settable base group holds the running state, disc-burn step and phase, counts, sizes, speed,
 * remaining time, the current item and several flags. UIState is the only read-only member and
 * sits in the derived group. Reset returns a bool, and RefreshState takes no arguments. OnStart
 * and OnEnd sit beside the JobStartEventHandler and JobEndEventHandler events, both of which use
 * the JobStatusChangedEventHandler delegate. OnCreateRestorePoint is the remaining hook.
 */
using System;
using System.ComponentModel;
using NorveTor.Native;

namespace NorveTor.Models
{
    public delegate void JobStatusChangedEventHandler(object sender, JobStatusChangedEventArgs e);
    
    public interface IJobStatus : INotifyPropertyChanged
    {
        #region Derived members
        UIJobState UIState { get; }
        #endregion

        #region Base members
        JobState RunningState { get; set; }
        ODDBackupStep ODDBackupStep { get; set; }
        string BurningPhase { get; set; }
        int BurningPhaseProgress { get; set; }
        int Progress { get; set; }
        int TotalCount { get; set; }
        int FinishedCount { get; set; }
        int SucceededCount { get; set; }
        double TotalSize { get; set; }
        double RemainingSize { get; set; }
        double SucceededSize { get; set; }
        double CurrentSpeed { get; set; }
        double RemainingTime { get; set; }
        string CurrentItem { get; set; }
        bool IsIndexing { get; set; }
        bool IsFileChanged { get; set; }
        bool IsCancelling { get; set; }
        bool IsTransferring { get; set; }
        bool IsActived { get; set; }
        long IndexedFiles { get; set; }
        DateTime LastEstimatedUpdateTime { get; set; }
        string LastEstimatedTimeOnUI { get; set; }
        bool Reset();
        void RefreshState();
        #endregion

        #region Events and related methods
        event JobStatusChangedEventHandler JobStartEventHandler;
        void OnStart();

        event JobStatusChangedEventHandler JobEndEventHandler;
        void OnEnd();

        void OnCreateRestorePoint();
        #endregion
    }
}
