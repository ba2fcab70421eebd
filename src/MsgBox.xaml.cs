/*
 * A modal message window with a caption, a message, OK and Cancel buttons, and a checkbox to stop
 * further notifications. showDialog constructs it, blocks in ShowDialog, stores the inverse of the
 * checkbox in the context's AllowNotification, and returns true only when OK closed it. On load,
 * the window centers itself over the application's main window.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dalie64.DcaApp
{
    public partial class MsgBox : Window
    {
        public MsgBox() : this(string.Empty, string.Empty)
        {
        }

        public MsgBox(string theCaption, string theMessage)
        {
            InitializeComponent();

            this.Message = theMessage;
            this.Title = theCaption;
            // Centering waits for Loaded because ActualWidth and ActualHeight are only known after
            // layout.
            this.Loaded += new RoutedEventHandler(MsgBox_Loaded);
        }

        public string Message { get; private set; }

        void MsgBox_Loaded(object sender, RoutedEventArgs e)
        {
            Window owner = Application.Current.MainWindow;
            // Example: an owner at Left 100 and Width 800 with a dialog 300 wide gives Left = 100
            // + (800 - 300) / 2 = 350.
            this.Left = owner.Left + ((owner.Width - this.ActualWidth) / 2);
            this.Top = owner.Top + ((owner.Height - this.ActualHeight) / 2);
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        public bool SkipNotification
        {
            get
            {
                // IsChecked is nullable for three-state boxes; an indeterminate state counts as
                // not skipping.
                return this.checkNotify.IsChecked.HasValue ? this.checkNotify.IsChecked.Value : false;
            }
        }

        public static bool showDialog(DeviceWrapper theContext, string theCaption, string theMessage)
        {
            MsgBox dialog = new MsgBox(theCaption, theMessage);
            dialog.ShowDialog();
            // AllowNotification is written however the dialog was closed, and closing it through
            // the title bar leaves DialogResult null, which the return maps to false.
            theContext.AllowNotification = !dialog.SkipNotification;
            return dialog.DialogResult.HasValue ? dialog.DialogResult.Value : false;
        }
    }
}
