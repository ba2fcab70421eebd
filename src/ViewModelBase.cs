/*
 * Base for view models that raises PropertyChanged and moves the notification onto the dispatcher
 * captured at construction when it is raised from another thread. Dispose drops all handlers and
 * the dispatcher.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Briritor.Dalie64.DcaApp;

namespace Dalie64.DcaApp
{
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        #region Constructors
        protected ViewModelBase() 
        {        
        }      
      
        #endregion


        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;


        protected virtual void NotifyPropertyChanged([CallerMemberName]string thePropertyName = "")
        {
            if (PropertyChanged != null && !String.IsNullOrEmpty(thePropertyName))
            {
                // On the dispatcher thread, or with no dispatcher, handlers run synchronously;
                // otherwise BeginInvoke queues them without waiting.
                if (mDispatcher == null || mDispatcher.CheckAccess())
                    PropertyChanged(this, new PropertyChangedEventArgs(thePropertyName));
                else // send it asynchronously to the main thread
                    mDispatcher.BeginInvoke(PropertyChanged, this, new PropertyChangedEventArgs(thePropertyName));
            }
        }

        #endregion

        #region IDispose
        public virtual void Dispose()
        {
            PropertyChanged = null;
            mDispatcher = null;
        }
        #endregion

        #region Private Properties
        /// <summary>
        /// Captured when each instance is constructed, so Application.Current must exist then.
        /// </summary>
        System.Windows.Threading.Dispatcher mDispatcher = System.Windows.Application.Current.Dispatcher;
        #endregion Private Properties

    }
}
