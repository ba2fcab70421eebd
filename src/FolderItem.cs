/*
 * View model pairing a display title with an arbitrary item sequence. Both setters raise change
 * notifications through the base class only when the value actually changes.
 */
using System.Collections;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Folder item wraps a titles (the Name property) and items (Items property)
    /// </summary>
    internal class FolderItem : ViewModelBase
    {
        private string mDisplayName;
        private IEnumerable mItems;

        public string DisplayName
        {
            get { return mDisplayName; }
            set
            {
                if (value != mDisplayName)
                {
                    mDisplayName = value;
                    NotifyPropertyChanged("DisplayName");
                }
            }
        }

        public IEnumerable Items
        {
            get { return mItems; }
            set
            {
                // Compares references, so assigning a different collection raises the notification
                // even if it holds the same elements, while mutating the current collection raises
                // nothing here.
                if (value != mItems)
                {
                    mItems = value;
                    NotifyPropertyChanged("Items");
                }
            }
        }

        public FolderItem()
        {
        }

        public FolderItem(string theTitle, IEnumerable theItems)
        {
            this.DisplayName = theTitle;
            this.Items = theItems;
        }

        ~FolderItem()
        {
            this.DisplayName = null;
            this.Items = null;
        }

        public override string ToString()
        {
            // Uses the runtime type name, e.g. a FolderItem titled Inbox gives "FolderItem:
            // Inbox".
            return string.Format("{0}: {1}", this.GetType().Name, DisplayName);
        }
    }
}
