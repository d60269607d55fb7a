/*
 * Abstract base for transfers whose source is read by a subclass. It holds the item list and
 * progress callback given to the constructor, and leaves Start and Stop to subclasses. Dispose
 * runs InternalDispose at most once.
 */
using System;
using System.Collections.Generic;

namespace NorveTor.Transfer
{
    public abstract class TransferFrom : IDisposable
    {
        protected IList<TransferItem> _transferList = null;
        protected ITransferCallback _transferCallback;
        protected bool _isDisposed = false;
        public abstract bool Start();
        public abstract bool Stop();

        public TransferFrom(IList<TransferItem> transferList, ITransferCallback transferCallback)
        {
            _transferList = transferList;
            _transferCallback = transferCallback;
        }

        public void Dispose()
        {
            if(_isDisposed == false)
            {
                _isDisposed = true;
                this.InternalDispose();
            }
        }

        protected virtual void InternalDispose()
        { }
    }
}
