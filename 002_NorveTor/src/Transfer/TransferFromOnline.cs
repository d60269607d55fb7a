/*
 * Restores items from a cloud store by delegating to a TransferFromOnlineMachine built in the
 * constructor. The machine receives every item and the callback up front. Start, Stop and the two
 * error methods are passed straight to it.
 */
using NorveTor.Cloud;
using System;
using System.Collections.Generic;

namespace NorveTor.Transfer
{
    public class TransferFromOnline : TransferFrom
    {
        TransferFromOnlineMachine machine;
        public TransferFromOnline(
            IMyCloud cloud,
            IList<TransferItem> transferList,
            ITransferCallback transferCallback,
            int useThreadCount)
            : base (transferList, transferCallback)
        {
            // Only one or two threads are accepted. Any other count throws NotSupportedException
            // before the machine is made.
            if (useThreadCount != 1 && useThreadCount != 2)
            { throw new NotSupportedException("Set use thread count to 1 or 2"); }
            machine = new TransferFromOnlineMachine(cloud, useThreadCount, transferCallback);
            machine.AddTransferItems(transferList);
        }
        public override bool Start()
        {
            machine.Start();
            return true;
        }

        public override bool Stop()
        {
            machine.Stop();
            return true;
        }
        public void IgnoreError()
        {
            machine.IgnoreError();
        }

        public void RecognizeError()
        {
            machine.RecognizeError();
        }

        protected override void InternalDispose()
        {
            // Disposing also stops the machine.
            base.InternalDispose();
            this.Stop();
        }
    }
}
