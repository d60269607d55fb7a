/*
 * Base for view models that raise property-change notifications, run work on the WPF UI thread and
 * support disposal. The dispatch helpers share one lock object. SetProperty stores a new value and
 * then raises PropertyChanged once for each name given. Dispose calls the OnDisposing hook before
 * it sets isDisposed.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using FileExplorer.Helper;

namespace FileExplorer.ViewModel {
  public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable {
    #region Fields

    private object obj = new object();

    /// <summary>
    /// Becomes true only after OnDisposing returns, so overrides still read false while they run.
    /// </summary>
    protected bool isDisposed;

    #endregion

    #region Events

    public event PropertyChangedEventHandler PropertyChanged;

    #endregion

    #region Methods

    protected void RunOnUIThread(Action action) {
      // With no action or no running Application, nothing runs; exceptions are logged, not
      // rethrown.
      if (action == null || Application.Current == null) {
        return;
      }
      try {
        var dispatcher = Application.Current.Dispatcher;
        var _isAccess = false;
        lock (obj) {
          _isAccess = dispatcher.CheckAccess();
        }
        if (_isAccess) {
          action();
        } else {
          // Invoke blocks the calling thread until the action finishes on the UI thread.
          dispatcher.Invoke(action);
        }
      } catch (Exception ex) {
        LogHelper.Error(string.Format("RunOnUIThread error:{0}", ex.Message));
      }
    }

    protected void RunOnUIThreadAsync(Action action) {
      if (action == null || Application.Current == null) {
        return;
      }
      try {
        var dispatcher = Application.Current.Dispatcher;
        var _isAccess = false;
        lock (obj) {
          _isAccess = dispatcher.CheckAccess();
        }
        if (_isAccess) {
          action();
        } else {
          // BeginInvoke queues the action and returns at once; on the UI thread the action runs
          // inline.
          dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
        }
      } catch (Exception ex) {
        LogHelper.Error(string.Format("RunOnUIThreadAsync error:{0}", ex.Message));
      }
    }

    /// <summary>
    /// Equal values, by object.Equals, raise nothing and return false; passing "A","B" raises two
    /// events.
    /// </summary>
    protected bool SetProperty<T>(ref T storage, T value, params string[] propertyNames) {
      if (object.Equals(storage, value)) {
        return false;
      }
      storage = value;
      if (!CommonProvider.IsNullOrEmpty(propertyNames)) {
        foreach (var propertyName in propertyNames) {
          OnPropertyChanged(propertyName);
        }
      }
      return true;
    }

    protected void OnPropertyChanged(string propertyName = null) {
      // The local copy keeps the null check and the call on the same handler list.
      var handler = PropertyChanged;
      if (handler != null)
        handler(this, new PropertyChangedEventArgs(propertyName));
    }

    protected virtual void OnDisposing(bool isDisposing) {
    }

    public void Dispose() {
      OnDisposing(isDisposing: true);
      GC.SuppressFinalize(this);
      isDisposed = true;
    }
    #endregion
  }
}
