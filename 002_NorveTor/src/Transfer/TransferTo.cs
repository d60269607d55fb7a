/*
 * Abstract base for transfers that write to a destination. It holds the file store and callback,
 * sets _isCancelled when Stop is called, and runs InternalDispose at most once through Dispose.
 */
using NorveTor.Runner;
using System;

namespace NorveTor.Transfer
{
    public abstract class TransferTo : IDisposable
    {
        protected IFileStore _transferFileStore;

        protected ITransferCallback _transferCallback;
        /// <summary>
        /// Subclasses poll this flag between items to end their loops.
        /// </summary>
        protected bool _isCancelled = false;
        protected bool _isDisposed = false;

        public abstract bool Start();

        public TransferTo(IFileStore transferFileStore, ITransferCallback transferCallback)
        {
            _transferFileStore = transferFileStore;
            _transferCallback = transferCallback;
        }

        public virtual bool Stop()
        {
            _isCancelled = true;
            return true;
        }

        public ITransferCallback Callback
        {
            get { return _transferCallback; }
        }

        public void Dispose()
        {
            if (_isDisposed == false)
            {
                _isDisposed = true;
                InternalDispose();
            }
        }
        protected virtual void InternalDispose()
        { }
    }
}
