/*
 * Shows a modal dialog with two check boxes and, through confirmAction, packs the user's choice
 * into one int. After OK that int is a bit mask of the checked options; after Cancel, or when no
 * dialog result is set, it is -1. Both boxes are cleared on load, so each call starts unchecked.
 */
namespace Dalie64.DcaApp
{
    using System;
    using System.Windows;


    public partial class Confirm : Window
    {
        public Confirm()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(this.Confirm_Loaded);
        }

        private void Confirm_Loaded(object sender, RoutedEventArgs e)
        {
            Window owner = Application.Current.MainWindow;
            this.Left = owner.Left + ((owner.Width - this.ActualWidth) / 2);
            this.Top = owner.Top + ((owner.Height - this.ActualHeight) / 2);

            checkKeepUnknown.IsChecked = false;
            checkDeleteShortAdr.IsChecked = false;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            Close();
        }

        public bool KeepUnknown
        {
            get
            {
                // IsChecked is a nullable bool, so an indeterminate box counts as unchecked.
                return this.checkKeepUnknown.IsChecked.HasValue ? this.checkKeepUnknown.IsChecked.Value : false;
            }
        }

        public bool DeleteShortAdr
        {
            get
            {
                return this.checkDeleteShortAdr.IsChecked.HasValue ? this.checkDeleteShortAdr.IsChecked.Value : false;
            }
        }

        /// <summary>
        /// Builds a fresh dialog for each call and keeps the default title when theCaption is null
        /// or empty. Bit 0x01 is KeepUnknown and 0x02 is DeleteShortAdr, so both checked gives 3
        /// and neither gives 0; callers must tell that 0 apart from -1.
        /// </summary>
        public static int confirmAction(string theCaption)
        {
            Confirm mConfirm = new Confirm();
            if (!String.IsNullOrEmpty(theCaption))
            {
                mConfirm.Title = theCaption;
            }
            mConfirm.ShowDialog();
            if (mConfirm.DialogResult.HasValue)
            {
                int theResult = 0;
                if (mConfirm.DialogResult.Value)
                {
                    theResult |= mConfirm.KeepUnknown ? 0x01 : 0x00;
                    theResult |= mConfirm.DeleteShortAdr ? 0x02 : 0x00;
                }
                else
                {
                    theResult = -1;
                }
                return theResult;
            }
            else
            {
                return -1;
            }
        }
    }
}
