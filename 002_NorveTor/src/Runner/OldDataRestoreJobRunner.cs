/*
 * Restores files selected from old backup data: it builds transfer items from the job's file list,
 * hands them to a TransferFromOldData transfer along with a RestoreOptions object that carries the
 * callbacks, and blocks until the restore-end callback fires. The constructor sets up the
 * callbacks, the conflict mode and the password. JobRunning_Init checks that every root drive is
 * reachable when no target path is set. The progress callbacks update the shared job status and
 * the transferred and failed file lists. The conflict and browse callbacks raise dialog events and
 * return the user's choice. Stop is forwarded to the transfer only while one is running.
 */
using NorveTor.Error;
using NorveTor.Event;
using NorveTor.Migration;
using NorveTor.Models;
using NorveTor.Native;
using NorveTor.Transfer;
using NBEngineLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace NorveTor.Runner
{
	class OldDataRestoreJobRunner : RestoreJobRunner
	{
		private RestoreOptions restoreOptions;
		/// <summary>
		/// A manual-reset event that RestoreEndCallback sets and JobRunning_Transfer waits on.
		/// </summary>
		private EventWaitHandle waitBackupEvent = new ManualResetEvent(false);
		/// <summary>
		/// Set only from the result of _transferFrom.Start(). It blocks a second transfer and
		/// decides whether Stop reaches the transfer.
		/// </summary>
		private bool isTransferring;

		public OldDataRestoreJobRunner(Models.Job job) : base(job)
		{
			restoreOptions = new RestoreOptions()
			{
				BackupArchivePath = _restoreJob.BackupArchivePath,
				RestoreName = _restoreJob.JobName,
				RetoreDataPath = _restoreJob.NbiFilePath,
				TargetPath = _restoreJob.TargetPath,
				RestoreProgressCallback = new RestoreProgressCallback(RestoreProgressCallback),
				RestoreEndCallback = new RestoreEndCallback(RestoreEndCallback),
				FileConflictCallback = new FileConflictCallback(FileConflictCallback),
				BrowseRestoreSourceCallback = new BrowseRestoreSourceCallback(BrowseRestoreSourceCallback),
				StopRestoreCallback = new StopRestoreCallback(StopRestoreCallback)
			};
			// Any conflict option that Convert does not map falls back to CP_DoNotReplace.
			restoreOptions.ConflictProcess = Convert(_restoreJob.RestoreOption.ConflictOpt);
			if (_restoreJob.RestoreOption.IsNeedPassword)
			{
				restoreOptions.Password = _restoreJob.RestoreOption.Password;
			}
		}

		protected override bool JobRunning_Init()
		{
			// An empty target path means every root drive must be accessible. The device that
			// fails and the job name become error parameters.
			if (string.IsNullOrEmpty(_restoreJob.TargetPath))
			{
				IList<string> restoreDeviceList = GetAllRootDriver();

				string inaccessibleDevice = string.Empty;
				if (!IsAllTargetAccessible(restoreDeviceList, out inaccessibleDevice))
				{
					this._jobRunningErrorCode = ErrorCode.TargetPathIsNotAvailable;
					this._errorParameter1 = inaccessibleDevice;
					this._errorParameter2 = _job.JobName;
					return false;
				}
			}
			return true;
		}
		public override bool Stop(bool isStopForOtherJob)
		{
			var result = base.Stop(isStopForOtherJob);

			// Stop is passed to the transfer only if the base stop succeeded and a transfer has
			// started.
			if (isTransferring && result)
			{
				if (_transferFrom != null)
				{
					result = _transferFrom.Stop();
				}
			}
			return result;
		}

		protected override bool JobRunning_Transfer()
		{
			this._logger.Debug("Old HDD Restore job start");
			if (isTransferring)
			{
				return false;
			}
			//build all transfer item.
			IList<TransferItem> allTransferItems = GetAllOldDataTransferItems();
			// This is null only when the job has no SelectedFileList.
			if (allTransferItems == null)
			{
				this._jobRunningErrorCode = ErrorCode.Failed;
				this._logger.Error("No selected file list for old data restore.");
				return false;
			}

			_job.JobStatus.TotalCount = allTransferItems.Count();
			_job.JobStatus.FinishedCount = 0;
			// The size is summed after GetAllOldDataTransferItems has replaced SelectedFileList,
			// so it reflects the migrated list.
			_job.JobStatus.RemainingSize = _job.JobStatus.TotalSize = _restoreJob.SelectedFileList.Sum(item => item.FileSize);
			_transferFrom = new TransferFromOldData(allTransferItems, restoreOptions);

			isTransferring = _transferFrom.Start();
			if (!isTransferring)
			{
				this._jobRunningErrorCode = ErrorCode.Failed;
				this._logger.Error("_transferFrom.Start() Faild, Don't know why!");
				return false;
			}
			// Blocks until RestoreEndCallback sets the event. The outcome is carried in
			// _jobRunningErrorCode, not in the return value.
			this.waitBackupEvent.WaitOne();
			_transferFrom.Dispose();
			_transferFrom = null;
			return true;
		}

		private IList<TransferItem> GetAllOldDataTransferItems()
		{
			if (_restoreJob.SelectedFileList == null)
			{
				return null;
			}

			List<RestoreFile> oldDataFiles = RestorePointMigration.GetOldDataSelectedFiles(_restoreJob.SelectedFileList, _restoreJob.NbiFilePath);
			// Replaces the job's selection with the migrated list, which the size total above
			// depends on.
			_restoreJob.SelectedFileList = oldDataFiles;

			// Both paths drop every colon, so "C:\Docs\a.txt" becomes "C\Docs\a.txt". Every item
			// is a file (IsDir is false).
			return _restoreJob.SelectedFileList.Select(file => new TransferItem
			{
				PathFrom = file.FilePath.Replace(":", ""),
				PathTo = file.FilePath.Replace(":", ""),
				Size = file.FileSize,
				IsDir = false,
				ItemModifyTime = file.ModifiedTimeUTC,
				ItemCreationTime = file.CreateTimeUTC
			}).ToList();
		}

		private ConflictProcess Convert(ConflictOption option)
		{
			var process = ConflictProcess.CP_DoNotReplace;
			switch (option)
			{
				case ConflictOption.DonnotReplace:
					process = ConflictProcess.CP_DoNotReplace;
					break;
				case ConflictOption.ReplaceAlways:
					process = ConflictProcess.CP_AlwaysReplace;
					break;
				case ConflictOption.ReplaceOld:
					process = ConflictProcess.CP_ReplaceOld;
					break;
				case ConflictOption.Rename:
					process = ConflictProcess.CP_RenameKeepBoth;
					break;
				case ConflictOption.AskMe:
					process = ConflictProcess.CP_AskMe;
					break;
				default:
					break;
			}
			return process;
		}

		#region CallBackDefine
		/// <summary>
		/// The parameters change meaning with availInfo. For PAI_File, progressOrState is a
		/// per-file state and the long value is a file size. For progress reports, they are a
		/// percentage and the remaining time.
		/// </summary>
		private void RestoreProgressCallback(ProgressAvailableInfo availInfo, int progressOrState, long remainingTimeOrFileSize, string currentFile, int lNBErrorCode)
		{
			var result = (NB_ERROR_CODE)lNBErrorCode;
			_logger.DebugFormat("RestoreProgressCallback,ProgressAvailableInfo:{0}, Pgs:{1}, RemainingTime:{2}, Currrent:{3}, NB_ERROR_CODE:{4}",
					availInfo, progressOrState, remainingTimeOrFileSize, currentFile, result);
			switch (availInfo)
			{
				case ProgressAvailableInfo.PAI_File:
					if (string.IsNullOrEmpty(_job.JobStatus.CurrentItem))
					{
						_job.JobStatus.CurrentItem = currentFile;
					}
					else
					{
						// A report with zero size keeps the previous current item, so that earlier
						// item is the one deduplicated and counted below.
						if (remainingTimeOrFileSize > 0)
						{
							_job.JobStatus.CurrentItem = currentFile;
						}
					}

					bool isAlreadyCounted = true;
					// The lower-cased path is the key, so a file reported more than once adds to
					// the success totals at most once. It is added to the list even when the
					// report is a failure.
					if (!_transferedFileList.Contains(_job.JobStatus.CurrentItem.ToLower()))
					{
						_transferedFileList.Add(_job.JobStatus.CurrentItem.ToLower());
						isAlreadyCounted = false;
					}
					// A state of 1 counts as success. Any other state with a non-success code is
					// recorded as a failure under currentFile rather than CurrentItem.
					if (progressOrState == 1)
					{
						if (!isAlreadyCounted)
						{
							_job.JobStatus.SucceededCount++;
							_job.JobStatus.SucceededSize += remainingTimeOrFileSize;
						}
					}
					else if(result != NB_ERROR_CODE.EC_SUCCESS)
					{
						var failedFile = new FailedFile();
						failedFile.FilePath = currentFile;
						failedFile.ErrorCode = NBErrorCodeConverter.Convert(result);
						_failedFileList.Add(failedFile);
					}
					break;
				case ProgressAvailableInfo.PAI_Progress:
					if (progressOrState != _job.JobStatus.Progress)
					{
						// Values above 100 are clamped, so 105 becomes 100.
						if (progressOrState > 100)
						{
							_job.JobStatus.Progress = 100;
						}
						else
						{
							_job.JobStatus.Progress = progressOrState;
						}
					}
					_job.JobStatus.RemainingTime = remainingTimeOrFileSize;
					break;
				case ProgressAvailableInfo.PAI_Both:
					// PAI_Both always replaces the current item and does no per-file counting.
					_job.JobStatus.CurrentItem = currentFile;
					if (progressOrState != _job.JobStatus.Progress)
					{
						if (progressOrState > 100)
						{
							_job.JobStatus.Progress = 100;
						}
						else
						{
							_job.JobStatus.Progress = progressOrState;
						}
					}
					_job.JobStatus.RemainingTime = remainingTimeOrFileSize;
					break;
				default:
					break;
			}
		}
		private void RestoreEndCallback(int result)
		{
			var rResult = (NB_ERROR_CODE)result;
			_logger.DebugFormat("RestoreEndCallback:RestoreResult {0}", result);
			// Overwrites any earlier code, including UserAbort set by StopRestoreCallback, and
			// then releases JobRunning_Transfer.
			_jobRunningErrorCode = NBErrorCodeConverter.Convert(rResult);
			waitBackupEvent.Set();
		}
		private FileConflictAction FileConflictCallback(FileConflict fileConflict)
		{
			var conflictUtility = new ConflictActionUtility
			{
				Conflict = fileConflict
			};
			var eventArgs = new ShowDialogEventArgs(ActionType.Restore_ODD, ActionEvent.FileConflict, conflictUtility);
			_evtDispatcher.OnShowDialog(this, eventArgs);

			// The dialog handler's selected action is cast directly to the native
			// FileConflictAction enum.
			return (FileConflictAction)eventArgs.ActionUtility.SelectedAction;
		}
		private IntPtr BrowseRestoreSourceCallback(RestoreSourceType type, string sourceName, string drive)
		{
			_logger.DebugFormat("BrowseRestoreSourceCallback, type:{0} sourceName:{1}, drive:{2}", type, sourceName, drive);
			var browseUtility = new ODDRestoreActionUtility
			{
				SourceType = type,
				SourceName = sourceName,
				Drive = drive
			};
			var eventArgs = new ShowDialogEventArgs(ActionType.Restore_ODD, ActionEvent.Restore_ODD_Browse, browseUtility);
			_evtDispatcher.OnShowDialog(this, eventArgs);
			if (!string.IsNullOrEmpty(eventArgs.ActionUtility.SelectedPath))
			{
				// Returns the chosen path as a BSTR, or IntPtr.Zero when the dialog gave no path.
				return Marshal.StringToBSTR(eventArgs.ActionUtility.SelectedPath);
			}
			return IntPtr.Zero;
		}
		private bool StopRestoreCallback()
		{
			_logger.Debug("StopRestoreCallback");
			// UserAbort is recorded only when no other error has been set, so an earlier failure
			// code is kept. Returning true lets the stop proceed.
			if (_jobRunningErrorCode == ErrorCode.Success)
			{
				_jobRunningErrorCode = ErrorCode.UserAbort;
			}
			return true;
		}

		#endregion
	}
}
