/*
 * Code-behind for a WPF view that edits the command list of the active template on a channel, with
 * the `ChannelManager` in `DataContext` serving as the shared model for every handler. The
 * `Loaded` handler finishes the setup: it sizes the control, resolves `DataContext`, wires
 * drag-and-drop on `dgTemplates` and registers the command bindings. Toolbar commands change the
 * template's `Commands` and keep the channel's `TplCmdCount` in step with them. Device transfers
 * (download, test, group test) and XML export run on a `ProgressTask` worker, with the UI disabled
 * until the completed handler re-enables it. The remaining handlers commit cell edits (fade
 * combos, weekday boxes, numeric text boxes) back to the bound `TplCmd` items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;

using Microsoft.Win32;

using Briritor.Dalie64.DcaApp;
using Dalie64.DcaApp.Templates;
using Dalie64.Localization;

using static Dalie64.DcaApp.ETSParameters;

using System.Windows.Controls.Primitives;

using BRATAZO.ColorPicker;

namespace Dalie64.DcaApp
{
    #region TemplatesView

    /// <summary>
    /// Interaktionslogik für TemplatesView.xaml
    /// </summary>
    public partial class TemplatesView : UserControl, INotifyPropertyChanged
    {
        #region Commands

        // Definition eines kundenspezifischen Commands.
        public readonly static Command CmdColor = Command.Create(nameof(CmdColor), ModifierKeys.None, Key.None);
        /// <summary>
        /// Like `CmdColor`, each command is created from its own name with `ModifierKeys.None` and
        /// `Key.None`. The handlers named `&lt;name&gt;_Execute` and `&lt;name&gt;_CanExecute`
        /// further down supply its behaviour.
        /// </summary>
        public readonly static Command CmdAdd = Command.Create(nameof(CmdAdd), ModifierKeys.None, Key.None);
        public readonly static Command CmdInsert = Command.Create(nameof(CmdInsert), ModifierKeys.None, Key.None);
        public readonly static Command CmdCopy = Command.Create(nameof(CmdCopy), ModifierKeys.None, Key.None);
        public readonly static Command CmdSortTime = Command.Create(nameof(CmdSortTime), ModifierKeys.None, Key.None);
        public readonly static Command CmdSortFunc = Command.Create(nameof(CmdSortFunc), ModifierKeys.None, Key.None);
        public readonly static Command CmdDeleteItem = Command.Create(nameof(CmdDeleteItem), ModifierKeys.None, Key.None);
        public readonly static Command CmdTest = Command.Create(nameof(CmdTest), ModifierKeys.None, Key.None);
        public readonly static Command CmdGroupTest = Command.Create(nameof(CmdGroupTest), ModifierKeys.None, Key.None);
        public readonly static Command CmdImport = Command.Create(nameof(CmdImport), ModifierKeys.None, Key.None);
        public readonly static Command CmdExport = Command.Create(nameof(CmdExport), ModifierKeys.None, Key.None);
        public readonly static Command CmdEmpty = Command.Create(nameof(CmdEmpty), ModifierKeys.None, Key.None);

        #endregion
        #region Events

        /// <summary>
        /// Raised only through `OnPropertyChanged`; in this file that happens for `SelectableItems`
        /// when the template selection changes.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed between the null check
        /// and the call cannot cause a null invocation. `CallerMemberName` fills in the caller's
        /// name when no name is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string thePropertyName = null)
        {
            var myHandler = PropertyChanged;
            if (myHandler != null)
            {
                var myEvt = new PropertyChangedEventArgs(thePropertyName);
                myHandler(this, myEvt);
            }
        }

        #endregion

        #region o Konstruktion und Initialisierung

        /// <summary>
        /// Only `Loaded` is hooked here, because `Parent` and an inherited or assigned
        /// `DataContext` are only available once the control sits in the visual tree.
        /// </summary>
        public TemplatesView()
        {
            InitializeComponent();
            Loaded += TemplatesView_Loaded;
        }

        /// <summary>
        /// Setup depends on the hosting context. If `DataContext` is still null, the parent must be
        /// a `MainDialog` whose `DataContext` is a `DaliDcaVM`; otherwise the cast yields null and
        /// the member access throws. The later steps also require `DataContext` to be a
        /// `ChannelManager` with an `ActiveChannel`.
        /// </summary>
        private void TemplatesView_Loaded(Object sender, RoutedEventArgs e)
        {
            // Taking the viewport size makes the control fill the visible area of the hosting
            // `ScrollViewer` instead of growing to the size its content requests.
            if (Parent != null && Parent is ScrollViewer)
            {
                Width = (Parent as ScrollViewer).ViewportWidth;
                Height = (Parent as ScrollViewer).ViewportHeight;
            }
            if (DataContext == null)
            {
                DataContext = ((Parent as MainDialog).DataContext as DaliDcaVM).ActiveDevice;
            }

            // Register event handlers for drag & drop
            dgTemplates.PreviewMouseLeftButtonDown += Ctrl_PreviewMouseLeftButtonDown;
            dgTemplates.PreviewMouseMove += Ctrl_PreviewMouseMove;
            dgTemplates.PreviewDragEnter += DataGrid_PreviewDragEnter;

            dgTemplates.ContextMenuOpening += DataGrid_ContextMenuOpening;

            // Bindings are registered after `DataContext` is resolved, because every `CanExecute`
            // handler below reads `DataContext` as a `ChannelManager` and may be queried right
            // away.
            Command.RegisterBindings(this);

            // Two localized folder nodes, with English fallbacks, expose the active channel's
            // group list and ECG list to `treeViewMembers`; `TplMember_Click` adds or removes
            // these entries as template members.
            mSelectableItems = new ObservableCollection<FolderItem>
            {
                new FolderItem(XmlLangDictionary.Get("TEXT_GROUPS", "Groups"), (DataContext as ChannelManager).ActiveChannel.Groups),
                new FolderItem(XmlLangDictionary.Get("TEXT_ECGS", "ECGs"), (DataContext as ChannelManager).ActiveChannel.FxECGs),
            };
            treeViewMembers.ItemsSource = mSelectableItems;
        }

        #endregion
        #region o Drag & Drop verarbeiten

        // Startposition der Maus für Drag & Drop
        private Point mStartPoint;

        /// <summary>
        /// Stays null until `Loaded` has run; `SelectableItems` returns this same instance.
        /// </summary>
        private ObservableCollection<FolderItem> mSelectableItems;

        internal ObservableCollection<FolderItem> SelectableItems => mSelectableItems;

        // Index der gedragten Zeile im DataGrid
        int mDraggedRowIndex = -1;

        // Event-Handler für Start von Drag & Drop
        void Ctrl_PreviewMouseLeftButtonDown(Object sender, MouseButtonEventArgs e)
        {
            // The position is taken relative to the window (`null` argument), so it can be
            // compared directly with the position read in `Ctrl_PreviewMouseMove`.
            mStartPoint = e.GetPosition(null);
        }

        // Event-Handler für Mausbewegung, startet ggf. Drag & Drop
        void Ctrl_PreviewMouseMove(Object sender, MouseEventArgs e)
        {
            // A negative `mDraggedRowIndex` means no row drag is running. `DoDragDrop` keeps the
            // index set for the whole operation, so move events arriving during a drag do not
            // start a second one.
            if (mDraggedRowIndex < 0 && e.LeftButton == MouseButtonState.Pressed)
            {
                // Ignore indirect mouse events caused by Thumb, Trak or RepeatButton operations
                if (e.OriginalSource is Thumb || e.OriginalSource is ScrollViewer || e.OriginalSource is Track || e.OriginalSource is RepeatButton)
                {
                    // Presses on scrollbar parts would otherwise count as a drag gesture, and
                    // dragging the scroll thumb would start moving a row.
                    return;
                }

                // Get the current mouse position
                Point myPos = e.GetPosition(null);

                // The drag starts only once the pointer moves farther than the system drag
                // distance on either axis. Example: with a threshold of 4 px, moving 3 px right
                // and 2 px down starts nothing, while moving 5 px right does.
                if (Math.Abs(myPos.X - mStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(myPos.Y - mStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Find the row item under the cursor
                    Point hitPoint = e.GetPosition(sender as IInputElement);
                    // The hit test runs in grid coordinates. `FindAncestor` then walks up from the
                    // hit element to its `DataGridRow`, so headers and empty space give no row and
                    // no drag.
                    HitTestResult result = VisualTreeHelper.HitTest(sender as Visual, hitPoint);
                    if (result != null && result.VisualHit != null)
                    {
                        DataGridRow row = WpfUtils.FindAncestor<DataGridRow>(result.VisualHit);
                        if (row != null)
                        {
                            // Let the DataGrid handle the mouse gesture
                            DataGrid_StartDrag(row, e);
                            // Marking the move as handled keeps the grid from also treating the
                            // gesture as, for example, a selection sweep.
                            e.Handled = true;
                        }
                    }
                }
            }
        }

        // Startet Drag & Drop für eine Zeile
        void DataGrid_StartDrag(DataGridRow theRow, MouseEventArgs e)
        {
            // Get the row index
            mDraggedRowIndex = dgTemplates.Items.IndexOf(theRow.Item);

            // `IndexOf` returns -1 when the row's item is not in `Items`; in that case no drag
            // starts and the index stays negative.
            if (mDraggedRowIndex < 0)
            {
                // Not a valid row
                return;
            }

            // Select this row if not yet done so
            dgTemplates.SelectedIndex = mDraggedRowIndex;

            // check the item (type, command, group, value, etc...)
            TplCmd myItem = dgTemplates.Items[mDraggedRowIndex] as TplCmd;

            // if item is valid then drag it
            if (myItem != null)
            {
                // `DragDrop.DoDragDrop` blocks until the drop or cancel, so `DataGrid_Drop` runs
                // inside that call while `mDraggedRowIndex` still holds the source index. The
                // `finally` block resets the index and unhooks the handler even if the drop
                // throws.
                try
                {
                    // Register an additional event handler for drag & drop
                    dgTemplates.Drop += DataGrid_Drop;
                    // The only effect offered is `Move`; `DataGrid_PreviewDragEnter` reports
                    // `None` to targets when no row drag from this grid is running.
                    DragDropEffects myEffects = DragDropEffects.Move;
                    // A result other than `None` means the drop was accepted; reselecting the
                    // moved item makes the selection follow it to its new index.
                    if (DragDrop.DoDragDrop(dgTemplates, myItem, myEffects) != DragDropEffects.None)
                    {
                        // Select this row if not yet done so
                        dgTemplates.SelectedItem = myItem;
                    }
                }
                finally
                {
                    // Make sure to reset the dragged row index
                    mDraggedRowIndex = -1;
                    // The `Drop` handler is attached only for the duration of a drag started here,
                    // so drops that did not start in this grid are never reordered.
                    dgTemplates.Drop -= DataGrid_Drop;
                }
            }
            else
            {
                // Reset the dragged row index
                mDraggedRowIndex = -1;
            }
        }

        void DataGrid_PreviewDragEnter(Object sender, DragEventArgs e)
        {
            // Drags that did not begin on a row of this grid show the no-drop cursor.
            e.Effects = mDraggedRowIndex < 0 ? DragDropEffects.None : DragDropEffects.Move;
        }

        /// <summary>
        /// Rows are reordered in the bound list (`ItemsSource`), not in `dgTemplates.Items`,
        /// because WPF does not allow `Items` to be modified while `ItemsSource` is set.
        /// </summary>
        void DataGrid_Drop(Object sender, DragEventArgs e)
        {
            // Acquire current row index from drop position
            Int32 myTgtIndex = WpfUtils.GetDataGridRowIndex(dgTemplates, e.GetPosition);

            // A negative target index means the drop did not land on a row; the event is then left
            // unhandled and nothing moves.
            if (myTgtIndex >= 0)
            {
                if (mDraggedRowIndex < 0)
                {
                    // Not a valid row
                    return;
                }
                if (myTgtIndex == mDraggedRowIndex)
                {
                    // Nothing to do
                    return;
                }

                // Remove dragged row from its original position and add it at the target position
                Boolean myAppendAtEnd = (myTgtIndex == dgTemplates.Items.Count - 1);
                // Example with rows A B C D E. Dragging B (index 1) onto D (index 3): removing B
                // gives A C D E, inserting at 3 gives A C D B E, so B lands after D. Dragging D
                // (3) onto B (1): removing gives A B C E, inserting at 1 gives A D B C E, so D
                // lands before B.
                Object myItem = (dgTemplates.ItemsSource as IList)[mDraggedRowIndex];
                (dgTemplates.ItemsSource as IList).RemoveAt(mDraggedRowIndex);
                // Dropping on the last row appends the item. After the removal the list is one
                // shorter, so index `Count - 1` now lies past the end and `Add` puts the item
                // last.
                if (myAppendAtEnd)
                {
                    (dgTemplates.ItemsSource as IList).Add(myItem);
                }
                else
                {
                    (dgTemplates.ItemsSource as IList).Insert(myTgtIndex, myItem);
                }

                e.Handled = true;
            }
        }

        #endregion

        #region o Event-Handler fuer mausbasierte Aktionen

        /// <summary>
        /// Before the context menu opens, `CanExecute` is re-queried so the menu entries reflect
        /// the current selection. The re-query is posted through `BeginInvoke` when the call
        /// arrives off the application dispatcher's thread.
        /// </summary>
        void DataGrid_ContextMenuOpening(Object sender, ContextMenuEventArgs e)
        {
            // Refresh the command bindings to mouse pointer location
            Dispatcher myDispatcher = Application.Current.Dispatcher;
            if (myDispatcher.CheckAccess())
            {
                CommandManager.InvalidateRequerySuggested();
            }
            else
            {
                myDispatcher.BeginInvoke(new Action(() => { CommandManager.InvalidateRequerySuggested(); }));
            }

            // Any cell edit in progress is abandoned, so menu commands act on the committed item
            // values.
            dgTemplates.CancelEdit();

            // Leaving the event unhandled lets the context menu open normally.
            e.Handled = false;
        }

        // anklicken mit einem Klick in der Tabelle
        void DataGridCell_PreviewMouseLeftButtonDown(Object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridCell)
            {
                // Only cells are passed on; `WpfUtils.DataCell1ClickEdit` puts the clicked cell
                // into edit mode on the first click.
                WpfUtils.DataCell1ClickEdit(dgTemplates, sender as DataGridCell, e);
            }
        }

        #endregion

        #region o Event-Handler fuer Command-basierte Aktionen

        /// <summary>
        /// A template must be selected in `comboTplItems`. The checkbox's `DataContext` is the
        /// member entry and its checked state decides whether the entry joins or leaves the
        /// template.
        /// </summary>
        void TplMember_Click(Object sender, RoutedEventArgs e)
        {
            var myBox = sender as CheckBox;
            (comboTplItems.SelectedItem as Tpl).SetMember(myBox.DataContext as ControllerItem, myBox.IsChecked);
            e.Handled = true;
        }

        /// <summary>
        /// The target row comes from the grid's selection when the command is routed from the grid
        /// itself, or from the `DataContext` of the element that raised it, such as a button inside
        /// a row.
        /// </summary>
        void CmdColor_Execute(Object sender, ExecutedRoutedEventArgs e)
        {
            TplCmd myItem;

            FrameworkElement myElement = e.OriginalSource as FrameworkElement;
            if (myElement is DataGrid)
            {
                myItem = (myElement as DataGrid).SelectedItem as TplCmd;
            }
            else
            {
                myItem = (e.OriginalSource as FrameworkElement).DataContext as TplCmd;
            }
            if (myItem != null)
            {
                // The picker is a Windows Forms dialog owned through `HwndArg`. The colour is
                // written back only when it closes with `OK`, so cancelling leaves `CmdValue`
                // unchanged.
                using (frmColorPicker myDlg = new frmColorPicker())
                {
                    myDlg.ColorValue = myItem.CmdValue;
                    if (myDlg.ShowDialog(new HwndArg(this)) == System.Windows.Forms.DialogResult.OK)
                    {
                        myItem.CmdValue = myDlg.ColorValue;
                    }
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// This resolves the row the same way as `CmdColor_Execute`, so the command is enabled
        /// exactly when that row holds a colour function.
        /// </summary>
        void CmdColor_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
        {
            TplCmd myItem;

            FrameworkElement myElement = e.OriginalSource as FrameworkElement;
            if (myElement is DataGrid)
            {
                myItem = (myElement as DataGrid).SelectedItem as TplCmd;
            }
            else
            {
                myItem = (e.OriginalSource as FrameworkElement).DataContext as TplCmd;
            }
            e.CanExecute = myItem != null && myItem.IsColorFunc;
            e.Handled = true;
        }

        /// <summary>
        /// The download runs in three steps on the worker: write the templates, wait 500 ms, then
        /// send `ColorSync` on a second connection and wait for the reply. `HasDirtyTemplate` is
        /// cleared only if every step succeeds. A `false` at any step just ends the work and leaves
        /// the flag set.
        /// </summary>
        void Download_Click(Object sender, RoutedEventArgs e)
        {
            // Progress and messages go to the view model of the active UI, which must implement
            // `IProgressIndicator`.
            ProgressTask myTask = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
            myTask.DoWork += (worker, param) =>
            {
                var myMgr = param.Argument as ChannelManager;

                if (myMgr != null)
                {
                    bool Ok = false;
                    using (DeviceConnection myConn = myMgr.GetConnection(false))
                    {
                        Ok = myMgr.ActiveChannel.WriteTemplates(myConn, worker as IProgressIndicator);
                    }
                    if (Ok)
                    {
                        // Auf Datenverarbeitung des Controllers warten
                        System.Threading.Thread.Sleep(500);

                        using (DeviceConnection myConn = myMgr.GetConnection(true))
                        {
                            CommandProp myProp = new CommandProp { Cmd = DeviceCommand.ColorSync, Param1 = 0, Param2 = 0 };
                            if (myMgr.ActiveChannel.SendCommand(myProp, myConn))
                            {
                                // The 180 and the progress text are passed through to
                                // `WaitForAnswer`; only its result decides whether the template
                                // counts as transferred.
                                if (myMgr.ActiveChannel.WaitForAnswer(myConn, 180, worker as IProgressIndicator, XmlLangDictionary.Get("PROGRESS_PROGTPL", "Programming template...{0}")))
                                {   // OK
                                    myMgr.ActiveChannel.HasDirtyTemplate = false;
                                }
                            }
                        }
                    }
                }
            };
            myTask.RunWorkerCompleted += TransmitTplData_Completed;
            // The `ChannelManager` is handed over as the worker argument, so the background code
            // does not read `DataContext` from the UI element.
            myTask.RunWorkerAsync(DataContext);
            // The toolbar stays disabled until `TransmitTplData_Completed` runs, which blocks a
            // second transfer from being started meanwhile.
            toolBar.IsEnabled = false;

            e.Handled = true;
        }

        /// <summary>
        /// This is the shared completion handler for the download and both test commands. It
        /// re-enables the toolbar and shows any error reported in `e.Error` in an error box owned
        /// by the active UI's window.
        /// </summary>
        void TransmitTplData_Completed(Object sender, RunWorkerCompletedEventArgs e)
        {
            toolBar.IsEnabled = true;
            if (e.Error != null)
                MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), e.Error.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// The new command is a `SetValue` action active on all weekdays, appended at the end.
        /// `TplCmdCount` lives on the channel, not the template, and every add, insert, copy,
        /// delete and empty in this file shifts it by the same amount it changes `Commands`.
        /// </summary>
        void CmdAdd_Execute(Object sender, ExecutedRoutedEventArgs e)
        {
            ChannelManager myMgr = DataContext as ChannelManager;
            TplCmd myCmd = new TplCmd(myMgr.ActiveChannel.ActiveTemplate.Index, TplFunc.SetValue);
            myCmd.setWeekdays((byte)Weekdays.All);
            myMgr.ActiveChannel.ActiveTemplate.Commands.Add(myCmd);
            myMgr.ActiveChannel.UpdateTplCmdCount(1);

            e.Handled = true;
        }

        void CmdAdd_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
        {
            var myMgr = DataContext as ChannelManager;
            if (myMgr != null)
            {
                // The command is enabled while `count <= MAX - 1`, so an add brings the count to
                // at most `MAX`. With a limit of N, the command switches off once N commands
                // exist.
                e.CanExecute = myMgr.ActiveChannel.TplCmdCount <= DeviceWrapper.MAX_TPL_COMMANDS - 1;
            }
            e.Handled = true;
        }

        /// <summary>
        /// The new command goes before the selected row. If the selection is not found in the
        /// active template's list (`IndexOf` returns -1), it is appended instead.
        /// </summary>
        void CmdInsert_Execute(Object sender, ExecutedRoutedEventArgs e)
        {
            var myMgr = DataContext as ChannelManager;
            if (myMgr != null)
            {
                int index = myMgr.ActiveChannel.ActiveTemplate.Commands.IndexOf((TplCmd)dgTemplates.SelectedItem);
                TplCmd myCmd = new TplCmd(myMgr.ActiveChannel.ActiveTemplate.Index, TplFunc.SetValue);
                myCmd.setWeekdays((byte)Weekdays.All);
                if (index >= 0)
                {
                    myMgr.ActiveChannel.ActiveTemplate.Commands.Insert(index, myCmd);
                }
                else
                {
                    myMgr.ActiveChannel.ActiveTemplate.Commands.Add(myCmd);
                }
                myMgr.ActiveChannel.UpdateTplCmdCount(1);
            }
            e.Handled = true;
        }

        void CmdInsert_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
        {
            var myMgr = DataContext as ChannelManager;
            if (myMgr != null)
            {
                // This is the same limit as `CmdAdd` written in negated form, plus a required
                // selection.
                e.CanExecute = dgTemplates.SelectedItem != null && !(myMgr.ActiveChannel.TplCmdCount > DeviceWrapper.MAX_TPL_COMMANDS - 1);
            }
            e.Handled = true;
        }

        /// <summary>
        /// The clone is appended at the end of the list, not next to its source row. The
        /// `CanExecute` handler below guarantees a selection and a free slot.
        /// </summary>
        void CmdCopy_Execute(Object sender, ExecutedRoutedEventArgs e)
        {
            var myMgr = DataContext as ChannelManager;
            TplCmd myCmd = (dgTemplates.SelectedItem as TplCmd).Clone();
            myMgr.ActiveChannel.ActiveTemplate.Commands.Add(myCmd);
            myMgr.ActiveChannel.UpdateTplCmdCount(1);
            e.Handled = true;
        }

        void CmdCopy_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
        {
            var myMgr = DataContext as ChannelManager;
            if (myMgr != null)
            {
                e.CanExecute = dgTemplates.SelectedItem != null && !(myMgr.ActiveChannel.TplCmdCount > DeviceWrapper.MAX_TPL_COMMANDS - 1);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Sorting reorders `Commands` in place and leaves the count unchanged; the command is
        /// offered only when there are two or more commands to sort.
        /// </summary>
        void CmdSortTime_Execute(Object sender, ExecutedRoutedEventArgs e)
        {
            (DataContext as ChannelManager).ActiveChannel.ActiveTemplate.SortByTime();
            e.Handled = true;
        }

        void CmdSortTime_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
        {
            var myMgr = DataContext as ChannelManager;
            e.CanExecute = myMgr.ActiveChannel.ActiveTemplate.Commands.Count > 1;
            e.Handled = true;
        }

        void CmdSortFunc_Execute(Object sender, ExecutedRoutedEventArgs e)
        {
            (DataContext as ChannelManager).ActiveChannel.ActiveTemplate.SortByFunc();
            e.Handled = true;
        }

        void CmdSortFunc_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
        {
            var myMgr = DataContext as ChannelManager;
            e.CanExecute = myMgr.ActiveChannel.ActiveTemplate.Commands.Count > 1;
            e.Handled = true;
        }

        void CmdDeleteItem_Execute(Object sender, ExecutedRoutedEventArgs e)
        {
            if (dgTemplates.SelectedItem != null)
            {
                var myMgr = DataContext as ChannelManager;
                // The counter is decremented only when `Remove` actually found the item, so a
                // selection outside the active template leaves the count untouched.
                if (myMgr != null && myMgr.ActiveChannel.ActiveTemplate.Commands.Remove(dgTemplates.SelectedItem as TplCmd))
                {
                    myMgr.ActiveChannel.UpdateTplCmdCount(-1);
                }
            }
            e.Handled = true;
        }

        void CmdDeleteItem_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = dgTemplates.SelectedItem != null;
            e.Handled = true;
        }

        /// <summary>
        /// The function is first validated for the template itself (a `null` group). The worker
        /// then writes the template's member bytes, then sends the command targeted at the
        /// template. Exceptions are caught inside the worker and shown through the worker as
        /// `IMessageDisplay`, so they do not reach `e.Error` in the completed handler.
        /// </summary>
        void CmdTest_Execute(Object sender, ExecutedRoutedEventArgs e)
        {
            ChannelManager _mgr = DataContext as ChannelManager;
            if (_mgr != null)
            {
                var myCmd = dgTemplates.SelectedItem as TplCmd;
                if (myCmd != null && myCmd.CmdFunc != TplFunc.None && _mgr.ActiveChannel.ValidateTplFunc4Group(myCmd, null))
                {
                    ProgressTask myTask = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
                    myTask.DoWork += (worker, param) =>
                    {
                        var args = (Object[])param.Argument;
                        var myMgr = args[0] as ChannelManager;
                        var myTplCmd = args[1] as TplCmd;
                        if (myMgr != null && myTplCmd != null)
                        {
                            try
                            {
                                using (DeviceConnection myConn = myMgr.GetConnection(true))
                                {
                                    // send color data via multicast on group communication object to the RGBW actor
                                    var myTplData = _mgr.ActiveChannel.ActiveTemplate.getMemberBytes();
                                    // The property index is the template index plus one. Example:
                                    // `TplIndex` 0 writes to index 1, while the command below
                                    // sends `Index` 0.
                                    myConn.WriteProperty(DeviceConnection.PropertyType.PropertyTypeColourC_Assign, myTplData, (UInt16)(myTplCmd.TplIndex + 1), 1);

                                    // send color control data via multicast on group communication object to the RGBW actor
                                    CommandExtProp myProp = new CommandExtProp { CmdFunc = (ETSParameters.DeviceExtCommand)myTplCmd.CmdFunc, Target = TargetMode.Template, ColorVal = Utils.ColorToProperty(myTplCmd.CmdValue), Index = (Byte)myTplCmd.TplIndex, MembersHi = 0 };
                                    myMgr.ActiveChannel.SendCommand(myProp, myConn);
                                }
                            }
                            catch (Exception ex)
                            {
                                ((IMessageDisplay)worker).ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    };
                    myTask.RunWorkerCompleted += TransmitTplData_Completed;
                    myTask.RunWorkerAsync(new object[] { DataContext, myCmd });
                    toolBar.IsEnabled = false;
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Enabling needs a real function and at least one template member. `ValidateTplFunc4Group`
        /// is checked separately when the command runs, so an enabled command may still do nothing.
        /// </summary>
        void CmdTest_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager _mgr = DataContext as ChannelManager;
            if (_mgr != null)
            {
                var myCmd = dgTemplates.SelectedItem as TplCmd;
                e.CanExecute = myCmd != null && myCmd.CmdFunc != TplFunc.None && _mgr.ActiveChannel.ActiveTemplate.HasMembers;
            }
            e.Handled = true;
        }

        /// <summary>
        /// `e.Parameter` selects the group twice. `Convert.ToInt16` indexes `Groups` for
        /// validation, and `Convert.ToByte` on the worker sends it as `Index` with target `Group`.
        /// Example: a parameter of `"3"` validates against `Groups[3]` and sends `Index` 3. A value
        /// outside 0–255 makes the byte conversion throw inside the `try`, so it is shown as an
        /// error message.
        /// </summary>
        void CmdGroupTest_Execute(Object sender, ExecutedRoutedEventArgs e)
        {
            ChannelManager _mgr = DataContext as ChannelManager;
            if (_mgr != null)
            {
                var myCmd = dgTemplates.SelectedItem as TplCmd;
                if (myCmd != null && myCmd.CmdFunc != TplFunc.None && _mgr.ActiveChannel.ValidateTplFunc4Group(myCmd, _mgr.ActiveChannel.Groups[Convert.ToInt16(e.Parameter)]))
                {
                    ProgressTask myTask = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
                    myTask.DoWork += (worker, param) =>
                    {
                        var args = (Object[])param.Argument;
                        var myMgr = args[0] as ChannelManager;
                        var myTplCmd = args[1] as TplCmd;
                        if (myMgr != null && myTplCmd != null)
                        {
                            try
                            {
                                using (DeviceConnection myConn = _mgr.GetConnection(true))
                                {
                                    // send color control data via multicast on group communication object to the RGBW actor
                                    CommandExtProp myProp = new CommandExtProp { CmdFunc = (ETSParameters.DeviceExtCommand)myTplCmd.CmdFunc, Target = TargetMode.Group, ColorVal = Utils.ColorToProperty(myTplCmd.CmdValue), Index = Convert.ToByte(args[2]), MembersHi = 0 };
                                    myMgr.ActiveChannel.SendCommand(myProp, myConn);
                                }
                            }
                            catch (Exception ex)
                            {
                                ((IMessageDisplay)worker).ShowMessageBox(ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    };
                    myTask.RunWorkerCompleted += TransmitTplData_Completed;
                    myTask.RunWorkerAsync(new object[] { DataContext, myCmd, e.Parameter });
                    toolBar.IsEnabled = false;
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Neither the parameter nor the group is checked here; that validation happens only in
        /// `CmdGroupTest_Execute`.
        /// </summary>
        void CmdGroupTest_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
        {
            if (DataContext is ChannelManager)
            {
                var myCmd = dgTemplates.SelectedItem as TplCmd;
                e.CanExecute = myCmd != null && myCmd.CmdFunc != TplFunc.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Import overwrites the active template only after an `OK` confirmation. The file is
        /// loaded synchronously with the whole control disabled. Load errors appear in a message
        /// box, and the `finally` block re-enables the control on every path.
        /// </summary>
        void CmdImport_Execute(Object sender, ExecutedRoutedEventArgs e)
        {
            ChannelManager myMgr = DataContext as ChannelManager;
            if (myMgr != null)
            {
                if (MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), XmlLangDictionary.Get("MSGBOX_TPLIMPORT_CONFIRM", "Existing template data will be overwritten!\nAre you sure?"),
                    XmlLangDictionary.Get("MSGBOX_TPLIMPORT_TITLE", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                {
                    // Create OpenFileDialog
                    OpenFileDialog myDialog = new OpenFileDialog();
                    // The dialog starts in a `Templates` folder next to the executing assembly,
                    // but only if that folder exists; otherwise the dialog's default location is
                    // used.
                    string myTplRoot = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Templates");
                    myDialog.Title = XmlLangDictionary.Get("DIALOG_IMPORT_TITLE", "Import");
                    myDialog.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";
                    if (Directory.Exists(myTplRoot))
                    {
                        myDialog.InitialDirectory = myTplRoot;
                    }
                    // `FilterIndex` is 1-based, so 1 preselects the xml filter.
                    myDialog.FilterIndex = 1;

                    // Launch OpenFileDialog by calling ShowDialog method
                    Nullable<Boolean> result = myDialog.ShowDialog();
                    // Load the selected file
                    if (result == true && !String.IsNullOrEmpty(myDialog.FileName))
                    {
                        try
                        {
                            IsEnabled = false;
                            XmlDocument myDoc = new XmlDocument();
                            myDoc.Load(myDialog.FileName);

                            // Überprüfen ob Import-Datei zum Konfigurations-Item passt.
                            if (myDoc.DocumentElement.Name == myMgr.ActiveChannel.ActiveTemplate.GetType().Name)
                            {
                                // The root element's name must equal the runtime type name of the
                                // active template. A file whose root differs is skipped without
                                // any message and without marking the template dirty.
                                myMgr.ActiveChannel.ActiveTemplate.InitWithXml(myMgr.ActiveChannel, myDoc.DocumentElement);
                                myMgr.ActiveChannel.ActiveTemplate.IsDirty = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), ex.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        finally
                        {
                            IsEnabled = true;
                        }
                    }
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Import is offered whenever an active template exists, even an empty one.
        /// </summary>
        void CmdImport_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager myMgr = DataContext as ChannelManager;
            e.CanExecute = myMgr != null && myMgr.ActiveChannel.ActiveTemplate != null;
            e.Handled = true;
        }

        /// <summary>
        /// The XML document is built and saved on the worker, with the file name captured by the
        /// closure. The whole control is disabled until `BackgroundWork_Completed` runs, rather
        /// than only the toolbar as in the transfer commands.
        /// </summary>
        void CmdExport_Execute(Object sender, ExecutedRoutedEventArgs e)
        {
            if (DataContext is ChannelManager)
            {
                SaveFileDialog saveDialog = new SaveFileDialog();
                saveDialog.Title = XmlLangDictionary.Get("DIALOG_EXPORT_TITLE", "Export");
                saveDialog.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";
                saveDialog.FilterIndex = 1;
                Nullable<Boolean> result = saveDialog.ShowDialog();
                if (result == true && !String.IsNullOrEmpty(saveDialog.FileName))
                {
                    ProgressTask myTask = new ProgressTask((IProgressIndicator)DcaAppMain.Instance.ActiveUI.DataContext);
                    myTask.DoWork += (worker, param) =>
                    {
                        ChannelManager cm = param.Argument as ChannelManager;
                        XmlDocument myExpDoc = new XmlDocument();
                        XmlElement myRoot = cm.ActiveChannel.ActiveTemplate.ToXml(cm.ActiveChannel, myExpDoc);
                        myExpDoc.AppendChild(myRoot);
                        myExpDoc.Save(saveDialog.FileName);
                    };
                    myTask.RunWorkerCompleted += BackgroundWork_Completed;
                    myTask.RunWorkerAsync(DataContext);

                    IsEnabled = false;
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Export is enabled only when there are commands. If `DataContext` is not a
        /// `ChannelManager`, `CanExecute` keeps its default `false`.
        /// </summary>
        void CmdExport_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
        {
            ChannelManager myMgr = DataContext as ChannelManager;
            if (myMgr != null)
            {
                e.CanExecute = myMgr.ActiveChannel.ActiveTemplate.Commands.Count > 0;
            }
            e.Handled = true;
        }

        void CmdEmpty_Execute(Object sender, ExecutedRoutedEventArgs e)
        {
            var myMgr = DataContext as ChannelManager;
            if (myMgr != null && myMgr.ActiveChannel.ActiveTemplate.Commands.Count > 0)
            {
                if (MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), XmlLangDictionary.Get("MSGBOX_TPLCMD_EMPTY", "All template actions will be deleted.\nAre you sure?"),
                    XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // The counter is adjusted before `Clear` because afterwards `Count` is 0.
                    // Example: with 7 commands the channel count drops by 7, then the list
                    // empties.
                    myMgr.ActiveChannel.UpdateTplCmdCount(-myMgr.ActiveChannel.ActiveTemplate.Commands.Count);
                    myMgr.ActiveChannel.ActiveTemplate.Commands.Clear();
                }
            }

            e.Handled = true;
        }

        void CmdEmpty_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
        {
            var myMgr = DataContext as ChannelManager;
            if (myMgr != null)
            {
                e.CanExecute = myMgr.ActiveChannel.ActiveTemplate.Commands.Count > 0;
            }
            e.Handled = true;
        }

        #endregion

        #region o Event-Handler fuer das DataGrid-Control

        /// <summary>
        /// `SelectionChanged` is detached while the model's fade time is shown in the combo.
        /// Setting `SelectedIndex` would otherwise write the value back through
        /// `FadeIn_SelectionChanged` and end the cell edit at load time.
        /// </summary>
        void ColourFadeCombo_Loaded(Object sender, RoutedEventArgs e)
        {
            ComboBox myBox = sender as ComboBox;
            var myCmd = myBox.DataContext as TplCmd;
            if (myCmd != null)
            {
                myBox.SelectionChanged -= FadeIn_SelectionChanged;
                myBox.SelectedIndex = TplUtils.CEnum2Index(myCmd.CmdFadeTime.CFadeTime);
                myBox.SelectionChanged += FadeIn_SelectionChanged;
            }
        }

        /// <summary>
        /// The drop-down handlers are removed before they are added, so a combo that raises
        /// `Loaded` more than once still holds one subscription each. Those handlers pause row
        /// dragging while the list is open.
        /// </summary>
        void ValueFadeCombo_Loaded(Object sender, RoutedEventArgs e)
        {
            ComboBox myBox = sender as ComboBox;
            var myCmd = myBox.DataContext as TplCmd;
            if (myCmd != null)
            {
                myBox.SelectionChanged -= FadeIn_SelectionChanged;
                myBox.SelectedIndex = TplUtils.VEnum2Index(myCmd.CmdFadeTime.VFadeTime);
                myBox.DropDownOpened -= OnDropDownOpened;
                myBox.DropDownClosed -= OnDropDownClosed;
                myBox.DropDownOpened += OnDropDownOpened;
                myBox.DropDownClosed += OnDropDownClosed;
                myBox.SelectionChanged += FadeIn_SelectionChanged;
            }
        }

        /// <summary>
        /// Editing ends only when keyboard focus has left the combo and everything inside it. Focus
        /// moving into the combo's own parts keeps the cell in edit mode.
        /// </summary>
        void ComboBox_LostFocus(Object sender, RoutedEventArgs e)
        {
            DataGridCell myCell = WpfUtils.FindAncestor<DataGridCell>(sender as ComboBox);
            if (myCell != null && !(sender as ComboBox).IsKeyboardFocusWithin)
            {
                myCell.IsEditing = false;
            }
        }

        /// <summary>
        /// `SelectedValue` is cast to `ColourFadeIn` or `ValueFadeIn` depending on `IsColorFunc`,
        /// so the combo bound to the row must supply values of the matching enum. After the value
        /// is stored, the cell leaves edit mode.
        /// </summary>
        void FadeIn_SelectionChanged(Object sender, RoutedEventArgs e)
        {
            ComboBox myBox = sender as ComboBox;
            var myCmd = myBox.DataContext as TplCmd;
            if (myCmd.IsColorFunc)
            {
                myCmd.setFadeTime((ColourFadeIn)myBox.SelectedValue);
            }
            else
            {
                myCmd.setFadeTime((ValueFadeIn)myBox.SelectedValue);
            }
            DataGridCell myCell = WpfUtils.FindAncestor<DataGridCell>(sender as ComboBox);
            if (myCell != null)
            {
                myCell.IsEditing = false;
            }
        }

        /// <summary>
        /// Each checkbox's `Tag` holds one `Weekdays` flag, which is set with OR or cleared with
        /// AND NOT. Example: a mask of A|B with B unchecked becomes A; checking C then gives A|C.
        /// </summary>
        void Weekday_CheckedChanged(Object theSender, RoutedEventArgs e)
        {
            CheckBox myBox = theSender as CheckBox;
            TplCmd myCmd = myBox.DataContext as TplCmd;
            Weekdays myWeekday = (Weekdays)myBox.Tag;

            // Toggle die Weekday zwischen An und Aus
            if (myBox.IsChecked.Value)
            {
                myCmd.CmdWeekdays |= myWeekday;
            }
            else
            {
                myCmd.CmdWeekdays &= ~myWeekday;
            }
        }

        /// <summary>
        /// On `Enter`, the text is validated against the range. If valid, it is pushed to the
        /// source, the row edit is cancelled and the caret is hidden. Any other key except
        /// `Delete`, `Back`, `Left` and `Right` is swallowed unless it lies in `D0`–`D9`. Keys
        /// outside that span, numpad digits among them, are dropped.
        /// </summary>
        void Handle_NumberKey(TextBox theBox, KeyEventArgs theEvent, int theMinValue, int theMaxValue)
        {
            if (theBox != null)
            {
                if (theEvent.Key == Key.Enter || theEvent.Key == Key.Return)
                {
                    theEvent.Handled = WpfUtils.ValidateTextBoxInt(theBox, theMinValue, theMaxValue);
                    if (theEvent.Handled)
                    {
                        theBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                        dgTemplates.CancelEdit();
                        theBox.CaretBrush = Brushes.Transparent;
                        return;
                    }
                }
                else if (theEvent.Key != Key.Delete && theEvent.Key != Key.Back && theEvent.Key != Key.Left && theEvent.Key != Key.Right)
                {
                    // This relies on the `Key` enum ordering `D0` through `D9` as one contiguous
                    // block.
                    theEvent.Handled = ((theEvent.Key < Key.D0) || (theEvent.Key > Key.D9));
                }
                // Resetting `CaretBrush` to `null` restores the default caret when typing
                // continues after a commit hid it.
                theBox.CaretBrush = null;
            }
        }

        /// <summary>
        /// The value reaches the source only when it passes the range check. `CancelEdit` runs in
        /// either case, so the row leaves edit mode even when the entry is rejected.
        /// </summary>
        void Handle_EditLostFocus(TextBox theBox, RoutedEventArgs theEvent, int theMinValue, int theMaxValue)
        {
            if (theBox != null)
            {
                if (WpfUtils.ValidateTextBoxInt(theBox, theMinValue, theMaxValue))
                {
                    theBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                    theEvent.Handled = true;
                    theBox.CaretBrush = Brushes.Transparent;
                }
                dgTemplates.CancelEdit();
            }
        }

        /// <summary>
        /// The general value field uses the range 0–100, while hours below use 0–23 and minutes
        /// 0–59; each key and lost-focus pair shares one range.
        /// </summary>
        void Number_PreviewKeyDown(Object sender, KeyEventArgs e)
        {
            Handle_NumberKey(sender as TextBox, e, 0, 100);
        }

        void Value_LostFocus(Object sender, RoutedEventArgs e)
        {
            Handle_EditLostFocus(sender as TextBox, e, 0, 100);
        }

        void Hour_KeyDown(Object sender, KeyEventArgs e)
        {
            Handle_NumberKey(sender as TextBox, e, 0, 23);
        }

        // Sets the current cell entry into the undelying item
        void Hour_LostFocus(Object sender, RoutedEventArgs e)
        {
            Handle_EditLostFocus(sender as TextBox, e, 0, 23);
        }

        void Minute_KeyDown(Object sender, KeyEventArgs e)
        {
            Handle_NumberKey(sender as TextBox, e, 0, 59);
        }

        void Minute_LostFocus(Object sender, RoutedEventArgs e)
        {
            Handle_EditLostFocus(sender as TextBox, e, 0, 59);
        }

        /// <summary>
        /// `Enter` pushes the description to the bound item at once, without waiting for focus to
        /// leave the box.
        /// </summary>
        void Description_KeyUp(Object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                (sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
                e.Handled = true;
            }
        }

        /// <summary>
        /// On leaving the box, the text is pushed to the source even if `Enter` was never pressed.
        /// </summary>
        void Description_LostFocus(Object sender, RoutedEventArgs e)
        {
            (sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
            e.Handled = true;
        }

        /// <summary>
        /// While a combo's list is open, the grid's drag handlers are detached so mouse moves in
        /// the drop-down cannot start a row drag. `OnDropDownClosed` re-attaches them, keeping the
        /// pair balanced.
        /// </summary>
        void OnDropDownOpened(Object sender, EventArgs e)
        {
            if (sender is ComboBox && (sender as ComboBox).IsDropDownOpen)
            {
                dgTemplates.PreviewMouseLeftButtonDown -= Ctrl_PreviewMouseLeftButtonDown;
                dgTemplates.PreviewMouseMove -= Ctrl_PreviewMouseMove;
            }
        }

        void OnDropDownClosed(Object sender, EventArgs e)
        {
            if (sender is ComboBox && !(sender as ComboBox).IsDropDownOpen)
            {
                dgTemplates.PreviewMouseLeftButtonDown += Ctrl_PreviewMouseLeftButtonDown;
                dgTemplates.PreviewMouseMove += Ctrl_PreviewMouseMove;
            }
        }

        /// <summary>
        /// This is the completion handler for export. It re-enables the whole control, not just the
        /// toolbar, and shows a worker error in an error box.
        /// </summary>
        void BackgroundWork_Completed(Object sender, RunWorkerCompletedEventArgs e)
        {
            IsEnabled = true;
            if (e.Error != null)
                MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), e.Error.Message, XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        #endregion

        /// <summary>
        /// Changing the selected template raises `PropertyChanged` for `SelectableItems`, so
        /// bindings to that collection re-evaluate even though the instance itself stays the same.
        /// </summary>
        private void comboTplItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(SelectableItems));
        }
    }

    #endregion
}
