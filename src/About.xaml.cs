namespace Dalie64.DcaApp
{
    using System;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;


    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(this.About_Loaded);
        }

        /// <summary>
        /// Runs on Loaded rather than in the constructor because ActualWidth and ActualHeight are
        /// only measured after layout. Example: an owner with Left 100 and Width 800 and this
        /// window 400 wide gives Left 100 + (800 - 400) / 2 = 300.
        /// </summary>
        private void About_Loaded(object sender, RoutedEventArgs e)
        {
            Window owner = Application.Current.MainWindow;
            this.Left = owner.Left + ((owner.Width - this.ActualWidth) / 2);
            this.Top = owner.Top + ((owner.Height - this.ActualHeight) / 2);
            // load assembly
            Assembly thisApp = Assembly.GetExecutingAssembly();
            // Get the name and version
            textVersion.Text = "Version: " + thisApp.GetName().Version;
            // Get custom attributes from the assembly
            Object[] attributes = thisApp.GetCustomAttributes(typeof(AssemblyCompanyAttribute), true);
            // Each attribute lookup uses only the first match; when an attribute is absent, its
            // text field keeps the value set in markup.
            if ((attributes != null) && (attributes.Length > 0))
            {
                textCompany.Text = ((AssemblyCompanyAttribute)attributes[0]).Company;
            }
            attributes = thisApp.GetCustomAttributes(typeof(AssemblyProductAttribute), true);
            if ((attributes != null) && (attributes.Length > 0))
            {
                textName.Text = ((AssemblyProductAttribute)attributes[0]).Product;
            }
            attributes = thisApp.GetCustomAttributes(typeof(AssemblyTitleAttribute), true);
            if ((attributes != null) && (attributes.Length > 0))
            {
                Title = ((AssemblyTitleAttribute)attributes[0]).Title;
            }
            attributes = thisApp.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), true);
            if ((attributes != null) && (attributes.Length > 0))
            {
                textCopyright.Text = "Copyright: " + ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
            
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
