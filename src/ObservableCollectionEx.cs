/*
 * Observable collection that also reports changes inside its items. Each element's PropertyChanged
 * is hooked when the element enters the collection and unhooked when it leaves. An item property
 * change is re-raised as a Replace of that item at its index.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Dalie64.DcaApp
{
    public class ObservableCollectionEx<T> : ObservableCollection<T> where T : INotifyPropertyChanged
    {
        #region Constructors

        public ObservableCollectionEx()
            : base()
        {
            CollectionChanged += ObservableCollectionChanged;
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the CollectionChanged hook is in place
        /// before the Add calls and every initial item gets its handler.
        /// </summary>
        public ObservableCollectionEx(IEnumerable<T> theItems)
            : this()
        {
            foreach (T item in theItems)
            {
                this.Add(item);
            }
        }

        #endregion // Constructors

        protected override void ClearItems()
        {
            // A Reset event carries no old items, so handlers are removed here before clearing. An
            // empty collection is left alone and raises no event.
            if (this.Count > 0)
            {
                foreach (T item in this.Items)
                {
                    item.PropertyChanged -= ItemPropertyChanged;
                }
                base.ClearItems();
            }
        }

        // Handling INotifyPropertyChanged for T items
        void ObservableCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if ((e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Replace) && e.NewItems != null)
            {
                foreach (T item in e.NewItems)
                {
                    item.PropertyChanged += ItemPropertyChanged;
                }
            }
            if ((e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Replace) && e.OldItems != null)
            {
                foreach (T item in e.OldItems)
                {
                    item.PropertyChanged -= ItemPropertyChanged;
                }
            }
        }

        // This will get called when the property of an object inside the collection changes
        void ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // This Replace also passes through ObservableCollectionChanged, which adds and then
            // removes one handler on the same item, leaving its subscription count unchanged. If
            // the item occurs twice, the index of its first occurrence is reported.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, sender, sender, IndexOf((T)sender)));
        }
    }
}
