/*
 * Adapts TransferToOnlineMachine to TransferTo. The constructor builds the machine from the cloud,
 * thread count, callback and backup root, and points it at the file store. Start, Stop,
 * IgnoreError and RecognizeError forward to the machine, and Dispose stops it after the base
 * cleanup.
 */
using System;
using BackItUp.OnlineService;
using NorveTor.Cloud;
using NorveTor.Models;
using NorveTor.Native;
using Alphaleonis.Win32.Filesystem;
using Utilities.Common;

namespace NorveTor.Transfer
{
    public class TransferToOnline: TransferTo
    {
        TransferToOnlineMachine transferMachine;
        public TransferToOnline(IMyCloud cloud, Runner.IFileStore transferFileStore, ITransferCallback transferCallback, string backupRoot, int useThreadCount) : base(transferFileStore, transferCallback)
        {
            // Only 1 or 2 threads are accepted; any other count throws before the machine is
            // built.
            if (useThreadCount != 1 && useThreadCount != 2)
                throw new NotSupportedException("Set use thread count to 1 or 2");

            transferMachine = new TransferToOnlineMachine(cloud, useThreadCount, transferCallback, backupRoot);
            transferMachine.SetDataSource(transferFileStore);
        }

        public override bool Start()
        {
            // Returns true whatever the transfer's later outcome; results go through the transfer
            // callback given to the machine.
            transferMachine.Start();
            return true;
        }

        public override bool Stop()
        {
            transferMachine.Stop();
            return true;
        }

        public void IgnoreError()
        {
            transferMachine.IgnoreError();
        }

        public void RecognizeError()
        {
            transferMachine.RecognizeError();
        }

        protected override void InternalDispose()
        {
            base.InternalDispose();
            Stop();
        }
    }
}
