/*
 * Runs a WebDav upload through TransferToWebDavMachine, which reads the file store and reports to
 * the transfer callback. The constructor finds or creates the WebDav cloud object for the job's
 * host and user name. Start launches the machine with StartAsync and returns true, and Stop,
 * IgnoreError and RecognizeError forward to the machine.
 */
using BackItUp.OnlineService;
using BackItUp.OnlineService.WebDav;
using NorveTor.Cloud.WebDav;
using NorveTor.Models;
using NorveTor.Runner;
using System;
using System.Net;
using System.Threading;
using Utilities.Extensions;
using WebDav;

namespace NorveTor.Transfer
{
    class TransferToWebDav : TransferTo
    {
        TransferToWebDavMachine transferWebDavMachine;

        public TransferToWebDav(IFileStore transferFileStore, ITransferCallback transferCallback, BackupJob backupJob) : base(transferFileStore, transferCallback)
        {
            IWebDavCloud webDavCloudInstance = GetWebDavCloudInstance(backupJob);

            // A null cloud from GetWebDavCloudInstance is passed on unchanged.
            transferWebDavMachine = new TransferToWebDavMachine(webDavCloudInstance, transferFileStore, _transferCallback, 4);
        }

        public override bool Start()
        {           
            transferWebDavMachine.StartAsync();            
            return true;
        }

        public override bool Stop()
        {
            // Unlike Start, Stop returns the machine's own result.
            return transferWebDavMachine.Stop();
        }

        public void IgnoreError()
        {
            transferWebDavMachine.IgnoreError();
        }

        public void RecognizeError()
        {
            transferWebDavMachine.RecognizeError();
        }

        /// <summary>
        /// Returns null when the job has no extended target or no online service info. Otherwise it
        /// reuses the instance the manager holds for the host and user name, or builds one from the
        /// stored address, credentials, root directory and default timeout, with custom type
        /// Unknown.
        /// </summary>
        private IWebDavCloud GetWebDavCloudInstance(BackupJob backupJob)
        {
            IWebDavCloud webDavCloudInstance = null;

            if (!backupJob.ExtendJobTarget.IsNull() && !backupJob.ExtendJobTarget.OnlineServiceInfo.IsNull())
            {
                webDavCloudInstance = WebDavCloudManager.Instance.GetWebDavCloud(
                        backupJob.ExtendJobTarget.OnlineServiceInfo.Host, backupJob.ExtendJobTarget.OnlineServiceInfo.UserName);

                if (webDavCloudInstance.IsNull())
                {
                    webDavCloudInstance = new WebDavCloud(new WebDavClientParams()
                    {
                        BaseAddress = new Uri(backupJob.ExtendJobTarget.OnlineServiceInfo.BaseAddressAbsoluteUri),
                        Credentials = new NetworkCredential(backupJob.ExtendJobTarget.OnlineServiceInfo.UserName, backupJob.ExtendJobTarget.OnlineServiceInfo.Password),
                        RootDirectory = backupJob.ExtendJobTarget?.OnlineServiceInfo?.RootDirectory,
                        Timeout = WebDavConstant.DEFAULT_TIMEOUT
                    },
                        backupJob.ExtendJobTarget.OnlineTarget, WebDavCustomType.Unknown);

                    if(webDavCloudInstance != null)
                    {
                        // Saves the new instance's account and service info before the instance is
                        // registered with the manager.
                        webDavCloudInstance.SaveCachedAccountAndServiceInfo();
                    }

                    //Cache this cloud instance to avoid initialize multiple times
                    WebDavCloudManager.Instance.AddCloud(webDavCloudInstance);
                }
            }

            return webDavCloudInstance;
        }
    }
}
