/*
 * An ObservableCollection that raises its change notifications on the synchronization context
 * captured when the instance was built, so bound listeners can be fed from worker threads. Each
 * override compares the caller's current context with the captured one: if they match it raises
 * directly, otherwise it marshals through Send, and the private Raise helpers unwrap the boxed
 * event args and call the base implementation.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Dalie64.DcaApp
{
    public class AsyncObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Captured once at construction from the constructing thread, so create the collection on
        /// the thread whose listeners must receive the events.
        /// </summary>
        SynchronizationContext mSynchronizationContext = SynchronizationContext.Current;

        public AsyncObservableCollection()
        {
        }

        public AsyncObservableCollection(IEnumerable<T> list)
            :base(list) 
        { 
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Send is synchronous, so a worker that modifies the collection waits until every
            // listener has handled the change.
            if (SynchronizationContext.Current == mSynchronizationContext)
                RaiseCollectionChanged(e); 
            else 
                mSynchronizationContext.Send(RaiseCollectionChanged, e);
        }
        
        private void RaiseCollectionChanged(object param)
        { 
            base.OnCollectionChanged((NotifyCollectionChangedEventArgs)param); 
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (SynchronizationContext.Current == mSynchronizationContext)
	            RaisePropertyChanged(e); 
            else 
	            mSynchronizationContext.Send(RaisePropertyChanged, e);
        }
        
        private void RaisePropertyChanged(object param)
        { 
            base.OnPropertyChanged((PropertyChangedEventArgs)param); 
        }
    }
}
