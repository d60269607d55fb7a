/*
 * Supplies do-nothing defaults for a sync job runner operator: PrepareAllTransferItems does
 * nothing, Transfer reports success without moving data, and CheckFileChanges reports no changes.
 * The constructor stores the logger, job, shared speed calculator and lock object as protected
 * fields for derived operators to use.
 */
using BackItUp.NLogger;
using NorveTor.Error;
using NorveTor.Models;
using NorveTor.Native;
using NorveTor.Transfer;
using NorveTor.Event;
using Alphaleonis.Win32.Filesystem;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;
using Directory = Alphaleonis.Win32.Filesystem.Directory;
using DirectoryInfo = Alphaleonis.Win32.Filesystem.DirectoryInfo;
using DOTNETFile = System.IO.File;
using System.Threading;
using Utilities.Extensions;
using System.Runtime.CompilerServices;
using Utilities.Common;
using NorveTor.Extension;

namespace NorveTor.Runner.Operator
{
    internal class BaseSyncJobRunnerOperator : ISyncJobRunnerOperator
    {
        protected object _locker;
        protected BackItUp.NLogger.ILog _logger;
        protected SyncJob _job;
        protected SpeedCalculator _speedCalc;

        internal BaseSyncJobRunnerOperator(BackItUp.NLogger.ILog logger, SyncJob job, SpeedCalculator speedCalc, object locker)
        {
            _job = job;
            _logger = logger;
            _speedCalc = speedCalc;

            _locker = locker;
        }

        public virtual void PrepareAllTransferItems(PrepareModel prepareModel) { }

        /// <summary>
        /// Returns true without touching transferTo or transferEvent; they are passed by ref so an
        /// override can replace the caller's transfer object and wait handle.
        /// </summary>
        public virtual bool Transfer(TransferModel transferModel, ref TransferTo transferTo, ref ManualResetEvent transferEvent)
        {
            return true;
        }

        public virtual bool CheckFileChanges(CheckFileChangesModel checkFileChangesModel)  { return false; }

    }
}
