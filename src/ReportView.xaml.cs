/*
 * A user control that shows a device channel's report in the grid dgReport and runs device
 * operations for the selected entry. Its DataContext is used as a ChannelManager. Refresh, export,
 * status reads, result reads and tests each run on a ProgressTask tied to the active UI's progress
 * indicator and receive the DataContext as their argument. They all share
 * BackgroundWork_Completed, which re-enables the control and reports errors. On load, the four
 * static commands are bound through Command.RegisterBindings to the Cmd..._Execute and
 * Cmd..._CanExecute methods that match their field names.
 */
using static Dalie64.DcaApp.ETSParameters;
using Dalie64.Localization;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dalie64.DcaApp
{
    public partial class ReportView : UserControl
    {
        /// <summary>
        /// Field names must equal the handler prefixes below for RegisterBindings to pair them; no
        /// key gestures are assigned.
        /// </summary>
        public static readonly Command CmdFuncTest = Command.Create("CmdFuncTest");
        public static readonly Command CmdLongTest = Command.Create("CmdLongTest");
        public static readonly Command CmdBatteryTest = Command.Create("CmdBatteryTest");
        public static readonly Command CmdUpdateResult = Command.Create("CmdUpdateResult");

        /// <summary>
        /// The single row whose details pane is currently expanded, or null when none is;
        /// DataGridRow_DblClicked toggles it.
        /// </summary>
        private DataGridRow mVisibleDetailRow = null;

        public ReportView()
        {
            InitializeComponent();

            this.Loaded += new RoutedEventHandler(ReportView_Loaded);
        }

        void ReportView_Loaded(object sender, RoutedEventArgs e)
        {
            // Sizes the control to the visible area of a hosting ScrollViewer instead of to its
            // content.
            if (this.Parent != null  &&  this.Parent is ScrollViewer)
            {
                this.Width = (this.Parent as ScrollViewer).ViewportWidth;
                this.Height = (this.Parent as ScrollViewer).ViewportHeight;
            }
            // When no DataContext was set or inherited, the active device is taken from the view
            // model of a MainDialog parent.
            if (this.DataContext == null)
                this.DataContext = ((this.Parent as Dalie64.DcaApp.MainDialog).DataContext as DaliDcaVM).ActiveDevice;

            // Bindings are registered after the DataContext is settled, because the CanExecute
            // handlers read it.
            Command.RegisterBindings(this);
        }

        private void ReportExport_Click(object sender, RoutedEventArgs e)
        {
            // Exporting needs a loaded report on the active channel; otherwise the user is told to
            // refresh first and nothing else happens.
            if ((this.DataContext as ChannelManager).ActiveChannel.Report == null)
            {
                Briritor.Dalie64.DcaApp.DcaAppMain.Instance.ActiveUI.ShowMessageBox(
                    XmlLangDictionary.Get("MSGBOX_REPORT_EMPTY", "There is no report to export.\nPlease refresh the report first."),
                    XmlLangDictionary.Get("DIALOG_CAPTION_INFO", "Information"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            Microsoft.Win32.SaveFileDialog saveDialog = new Microsoft.Win32.SaveFileDialog();
            saveDialog.Title = XmlLangDictionary.Get("DIALOG_EXPORT_TITLE", "Export");
            saveDialog.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";
            saveDialog.FilterIndex = 1;
            bool? dlgResult = saveDialog.ShowDialog();

            // ShowDialog yields null or false on cancel, so only a confirmed dialog with a
            // non-empty path continues.
            if (dlgResult.HasValue && dlgResult.Value && !string.IsNullOrEmpty(saveDialog.FileName))
            {
                ProgressTask backgroundTask = new ProgressTask((IProgressIndicator)Briritor.Dalie64.DcaApp.DcaAppMain.Instance.ActiveUI.DataContext);
                // Serializes and saves on the worker thread; the delegate captures saveDialog to
                // reuse the chosen file name.
                backgroundTask.DoWork += delegate(object worker, DoWorkEventArgs param) {
                    ChannelManager manager = param.Argument as ChannelManager;
                    manager.ActiveChannel.Report.Serialize().Save(saveDialog.FileName);
                };
                backgroundTask.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWork_Completed);
                backgroundTask.RunWorkerAsync(this.DataContext);

                // Stays disabled until BackgroundWork_Completed runs, which blocks starting
                // another operation from this view meanwhile.
                this.IsEnabled = false;
            }
        }

        private void ReportRefresh_Click(object sender, RoutedEventArgs e)
        {
            ProgressTask backgroundTask = new ProgressTask((IProgressIndicator)Briritor.Dalie64.DcaApp.DcaAppMain.Instance.ActiveUI.DataContext);
            backgroundTask.DoWork += new System.ComponentModel.DoWorkEventHandler(RetrieveReportData);
            backgroundTask.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWork_Completed);
            backgroundTask.RunWorkerAsync(this.DataContext);

            this.IsEnabled = false;
        }

        /// <summary>
        /// Runs on the worker thread, with sender being the ProgressTask; it serves both as the
        /// progress sink for LoadReportData and as the message-box host. Exceptions are caught and
        /// shown here, so they never reach e.Error in the completion handler.
        /// </summary>
        private void RetrieveReportData(object sender, DoWorkEventArgs e)
        {
            ChannelManager manager = e.Argument as ChannelManager;
            if (manager != null)
            {
                try
                {
                    // The using block releases the connection even when loading throws.
                    using (DeviceConnection deviceConnection = manager.GetConnection(true))
                    {
                        manager.ActiveChannel.LoadReportData(deviceConnection, sender as IProgressIndicator);
                    }
                }
                catch (Exception exc)
                {
                    (sender as IProgressIndicator).ShowMessageBox(
                        exc.Message,
                        XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Stop);
                }
            }
        }

        /// <summary>
        /// Re-enables the view first, so a failed operation still leaves it usable; e.Error is set
        /// only by exceptions that escape a DoWork delegate.
        /// </summary>
        void BackgroundWork_Completed(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            this.IsEnabled = true;
            if (e.Error != null)
                Briritor.Dalie64.DcaApp.DcaAppMain.Instance.ActiveUI.ShowMessageBox(
                    e.Error.Message,
                    XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Stop);
        }

        private void DataGridRow_DblClicked(object sender, MouseButtonEventArgs e)
        {
            // Reads the grid's selection rather than the row's item, relying on the first click of
            // the double click having selected the row.
            Dalie64.DcaApp.Reports.ReportItem clickedItem = dgReport.SelectedItem as Dalie64.DcaApp.Reports.ReportItem;
            if (clickedItem != null)
            {
                // Collapsing the previous row first keeps at most one details pane open.
                if (mVisibleDetailRow != null)
                    mVisibleDetailRow.DetailsVisibility = System.Windows.Visibility.Collapsed;

                ChannelManager manager = this.DataContext as ChannelManager;
                // The item's status is reloaded in the background only when it asks for an update
                // and the channel is idle; the details open right away either way.
                if (clickedItem.UpdateRecommended  &&  !manager.ActiveChannel.IsBusy)
                    RetrieveReportStatus(clickedItem);

                DataGridRow clickedRow = sender as DataGridRow;
                // Trace: double-clicking row A opens it and stores A; double-clicking A again
                // collapses it above and clears the field; double-clicking B afterwards collapses
                // A and opens B.
                if (mVisibleDetailRow != clickedRow)
                {
                    clickedRow.DetailsVisibility = System.Windows.Visibility.Visible;
                    mVisibleDetailRow = clickedRow;
                }
                else mVisibleDetailRow = null;
            }
        }

        /// <summary>
        /// Reads the one converter-status property for the item and updates it in place; properties
        /// are numbered from one, so Index 0 reads property 1.
        /// </summary>
        private void RetrieveReportStatus(Dalie64.DcaApp.Reports.ReportItem theItem)
        {
            if (theItem != null)
            {
                ProgressTask backgroundTask = new ProgressTask((IProgressIndicator)Briritor.Dalie64.DcaApp.DcaAppMain.Instance.ActiveUI.DataContext);
                backgroundTask.DoWork += delegate(object worker, DoWorkEventArgs param) {
                    ChannelManager manager = param.Argument as ChannelManager;
                    try
                    {
                        using (DeviceConnection deviceConnection = manager.GetConnection(true))
                        {
                            byte[] data = deviceConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeConverterStatus, (ushort)(theItem.Index + 1), 1);
                            // A reply whose length differs from the size expected for this
                            // property type is ignored, leaving the item unchanged.
                            if (data.Length != DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeConverterStatus))
                                return;
                            theItem.updateState(data);
                        }
                    }
                    catch (Exception exc)
                    {
                        (worker as IProgressIndicator).ShowMessageBox(
                            exc.Message,
                            XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Stop);
                    }
                };
                backgroundTask.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWork_Completed);
                backgroundTask.RunWorkerAsync(this.DataContext);
            }
        }

        /// <summary>
        /// Runs one test for the item in the background. A battery test is sent at once. Converter
        /// and long-duration tests first read the status, and are sent only when no test of that
        /// kind is pending or running. After sending a non-battery test, the status is read again.
        /// </summary>
        private void Cmd_ExecTest(Object theSender, Dalie64.DcaApp.Reports.ReportItem theItem, DeviceCommand theTest)
        {
            ProgressTask backgroundTask = new ProgressTask((IProgressIndicator)Briritor.Dalie64.DcaApp.DcaAppMain.Instance.ActiveUI.DataContext);
            backgroundTask.DoWork += delegate(object worker, DoWorkEventArgs param) {
                // The argument is the data context followed by the item, matching the array passed
                // to RunWorkerAsync below.
                object[] paramArray = (object[])param.Argument;
                ChannelManager manager = paramArray[0] as ChannelManager;
                Dalie64.DcaApp.Reports.ReportItem reportItem = (Dalie64.DcaApp.Reports.ReportItem)paramArray[1];
                try
                {
                    // DevECGs is indexed by the item's Index; an index out of range throws and is
                    // reported by the catch below.
                    DevECG ecg = manager.ActiveChannel.DevECGs[reportItem.Index];

                    using (DeviceConnection deviceConnection = manager.GetConnection(true))
                    {
                        byte[] data = null;
                        bool bSendCmd = theTest == DeviceCommand.BatteryTest;

                        // Trace: for ConverterTest with a valid status whose IsPendingFT and
                        // IsRunningFT are both false, bSendCmd becomes true; a status of the wrong
                        // length leaves it false.
                        if (!bSendCmd)
                        {
                            data = deviceConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeConverterStatus, (ushort)(ecg.Index + 1), 1);
                            if (data.Length == DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeConverterStatus))
                            {
                                reportItem.updateState(data);
                                if (theTest == DeviceCommand.ConverterTest)
                                    bSendCmd = !reportItem.IsPendingFT  &&  !reportItem.IsRunningFT;
                                else if (theTest == DeviceCommand.LongDurationTest)
                                    bSendCmd = !reportItem.IsPendingDT  &&  !reportItem.IsRunningDT;
                            }
                        }

                        // When nothing is sent, the info message appears only if the status had
                        // the expected length, meaning a test of that kind is already pending or
                        // running; a short reply shows nothing.
                        if (bSendCmd)
                        {
                            bool bSent = manager.ActiveChannel.SendCommand(
                                new CommandProp {
                                    Cmd = theTest,
                                    Param1 = (byte)ecg.Index,
                                    Param2 = 0
                                },
                                deviceConnection);
                            // The answer is awaited only when SendCommand reported that the
                            // command went out.
                            if (bSent)
                                manager.ActiveChannel.WaitForAnswer(deviceConnection, 0, worker as IProgressIndicator);

                            if (theTest != DeviceCommand.BatteryTest)
                            {
                                // The status is re-read one second after the command, so the item
                                // shows the state that followed sending.
                                System.Threading.Thread.Sleep(1000);
                                
                                data = deviceConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeConverterStatus, (ushort)(ecg.Index + 1), 1);
                                if (data.Length == DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeConverterStatus))
                                    reportItem.updateState(data);
                            }
                        }
                        else if (data.Length == DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeConverterStatus))
                    	{
                            (worker as IProgressIndicator).ShowMessageBox(
                                XmlLangDictionary.Get("MSGBOX_REPORT_PENDING", "A test is already scheduled/running"),
                                XmlLangDictionary.Get("DIALOG_CAPTION_INFO", "Information"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        }
                    }
                }
                catch (Exception exc)
                {
                    (worker as IProgressIndicator).ShowMessageBox(
                        exc.Message,
                        XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Stop);
                }
            };
            backgroundTask.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWork_Completed);
            backgroundTask.RunWorkerAsync(new object[] { this.DataContext, theItem });

            // Disabled until the shared completion handler runs.
            this.IsEnabled = false;
        }

        /// <summary>
        /// Shared gate for all four commands: a manager must exist, must not be busy, and must have
        /// a connection available. The selected item's Index must also lie in 0..MAX_ECG_COUNT-1
        /// with a device of the emergency lamp type. Selecting any other device type therefore
        /// disables every command.
        /// </summary>
        private bool Cmd_CanExecute()
        {
            ChannelManager manager = this.DataContext as ChannelManager;
            bool bEnabled = manager != null  &&  !manager.IsBusy  &&  manager.IsConnectionAvailable;
            if (bEnabled)
            {
                Dalie64.DcaApp.Reports.ReportItem selectedItem = dgReport.SelectedItem as Dalie64.DcaApp.Reports.ReportItem;
                if (selectedItem != null  &&  selectedItem.Index >= 0  &&  selectedItem.Index < DevECG.MAX_ECG_COUNT)
                    bEnabled = manager.ActiveChannel.DevECGs[selectedItem.Index].Type == (Int32)DevECG.LampType.Emergency;
                else
                	bEnabled = false;
            }
            return bEnabled;
        }

        private void CmdFuncTest_Execute(Object sender, ExecutedRoutedEventArgs e)
        {
            Dalie64.DcaApp.Reports.ReportItem selectedItem = null;
            // The selection is used only when the originating element's DataContext is a
            // ChannelManager; otherwise nothing runs, but the event is still marked handled.
            if ((e.OriginalSource as FrameworkElement).DataContext is ChannelManager)
                selectedItem = dgReport.SelectedItem as Dalie64.DcaApp.Reports.ReportItem;
            if (selectedItem != null)
                Cmd_ExecTest(sender, selectedItem, DeviceCommand.ConverterTest);
            e.Handled = true;
        }

        private void CmdFuncTest_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
        {
            // The command is available only when the routed event originates from dgReport itself.
            e.CanExecute = e.OriginalSource == dgReport  &&  Cmd_CanExecute();
            e.Handled = true;
        }

        /// <summary>
        /// Same flow as CmdFuncTest_Execute, requesting the long-duration test instead.
        /// </summary>
        private void CmdLongTest_Execute(Object sender, ExecutedRoutedEventArgs e)
        {
            Dalie64.DcaApp.Reports.ReportItem selectedItem = null;
            if ((e.OriginalSource as FrameworkElement).DataContext is ChannelManager)
                selectedItem = dgReport.SelectedItem as Dalie64.DcaApp.Reports.ReportItem;
            if (selectedItem != null)
                Cmd_ExecTest(sender, selectedItem, DeviceCommand.LongDurationTest);
            e.Handled = true;
        }

        private void CmdLongTest_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = e.OriginalSource == dgReport  &&  Cmd_CanExecute();
            e.Handled = true;
        }

        /// <summary>
        /// Same flow, but the battery test skips the status pre-check inside Cmd_ExecTest.
        /// </summary>
        private void CmdBatteryTest_Execute(Object sender, ExecutedRoutedEventArgs e)
        {
            Dalie64.DcaApp.Reports.ReportItem selectedItem = null;
            if ((e.OriginalSource as FrameworkElement).DataContext is ChannelManager)
                selectedItem = dgReport.SelectedItem as Dalie64.DcaApp.Reports.ReportItem;
            if (selectedItem != null)
                Cmd_ExecTest(sender, selectedItem, DeviceCommand.BatteryTest);
            e.Handled = true;
        }

        private void CmdBatteryTest_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = e.OriginalSource == dgReport  &&  Cmd_CanExecute();
            e.Handled = true;
        }

        /// <summary>
        /// Reads the item's test-result property in the background and updates its data, using the
        /// same Index-plus-one numbering as the status reads; a reply of the wrong size is ignored.
        /// </summary>
        private void CmdUpdateResult_Execute(Object sender, ExecutedRoutedEventArgs e)
        {
            Dalie64.DcaApp.Reports.ReportItem theItem = null;
            if ((e.OriginalSource as FrameworkElement).DataContext is ChannelManager)
                theItem = dgReport.SelectedItem as Dalie64.DcaApp.Reports.ReportItem;
            if (theItem != null)
            {
                ProgressTask backgroundTask = new ProgressTask((IProgressIndicator)Briritor.Dalie64.DcaApp.DcaAppMain.Instance.ActiveUI.DataContext);
                backgroundTask.DoWork += delegate(object worker, DoWorkEventArgs param) {
                    ChannelManager manager = param.Argument as ChannelManager;
                    try
                    {
                        using (DeviceConnection deviceConnection = manager.GetConnection(true))
                        {
                            byte[] data = deviceConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeTestResult, (ushort)(theItem.Index + 1), 1);
                            if (data.Length != DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeTestResult))
                                return;
                            theItem.updateData(data);
                        }
                    }
                    catch (Exception exc)
                    {
                        (worker as IProgressIndicator).ShowMessageBox(
                            exc.Message,
                            XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Stop);
                    }
                };
                backgroundTask.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWork_Completed);
                backgroundTask.RunWorkerAsync(this.DataContext);

                this.IsEnabled = false;
			}
            e.Handled = true;
        }

        private void CmdUpdateResult_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
        {
            // Uses the same origin and device gate as the three test commands.
            e.CanExecute = e.OriginalSource == dgReport  &&  Cmd_CanExecute();
            e.Handled = true;
        }
    }
}
