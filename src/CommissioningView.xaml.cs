/*
 * Runs a commissioning screen over the ChannelManager in its data context. Menu and toolbar clicks
 * queue long device jobs on a ProgressTask and disable the view; BackgroundWork_Completed
 * re-enables it and shows any error that escaped the job. Routed-command handlers switch, blink,
 * unlink, delete, inhibit or test ECGs, groups or all devices, most by sending an
 * ETSParameters.CommandProp, and each has a CanExecute handler that requires a ChannelManager that
 * is not busy. Drag and drop among the ECG grid, the group tree and the device tree wraps the
 * dragged item in a DragInfo and assigns, unassigns, links or unlinks ECGs on drop. The fields
 * mIsDragging, IsEditing and mStartPoint keep dragging and cell editing apart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dalie64.Localization;
using Briritor.Dalie64.DcaApp;

namespace Dalie64.DcaApp
{
  /// <summary>
  /// Interaktionslogik für CommissioningView.xaml
  /// </summary>
  public partial class CommissioningView : UserControl
  {
    #region [properties]
    // Commands
    public static readonly Command CmdExport = Command.Create("CmdExport", ModifierKeys.None, Key.None);
    /// <summary>
    /// Routed commands built with no modifier and no key. For most of them a _Execute and
    /// _CanExecute handler pair with the same name stem appears below, and the Loaded handler calls
    /// Command.RegisterBindings(this) after the controls are set up.
    /// </summary>
    public static readonly Command CmdImport = Command.Create("CmdImport", ModifierKeys.None, Key.None);
    public static readonly Command CmdBroadcast = Command.Create("CmdBroadcast", ModifierKeys.None, Key.None);
    public static readonly Command CmdSwitchEcg = Command.Create("CmdSwitchEcg", ModifierKeys.None, Key.None);
    public static readonly Command CmdSwitchGroup = Command.Create("CmdSwitchGroup", ModifierKeys.None, Key.None);
    public static readonly Command CmdUnlinkEcg = Command.Create("CmdUnlinkEcg", ModifierKeys.None, Key.None);
    public static readonly Command CmdDeleteEcg = Command.Create("CmdDeleteEcg", ModifierKeys.None, Key.None);
    public static readonly Command CmdConverterInhibit = Command.Create("CmdConverterInhibit", ModifierKeys.None, Key.None);
    public static readonly Command CmdExecFuncTest = Command.Create("CmdExecFuncTest", ModifierKeys.None, Key.None);

    /// <summary>
    /// Mouse position, relative to the window, of the last left-button press on the grid or either
    /// tree. Ctrl_PreviewMouseMove measures the drag threshold from this point.
    /// </summary>
    Point mStartPoint = new Point();
    /// <summary>
    /// True only while DoDragDrop runs inside one of the StartDrag methods. It stops a second drag
    /// from starting during the first, and it makes DataGrid_BeginEdit cancel cell edits.
    /// </summary>
    bool mIsDragging = false;
    /// <summary>
    /// The one grid row whose details are shown, or null. A double-click toggles it and starting a
    /// grid drag collapses it, so at most one detail panel is open at a time.
    /// </summary>
    DataGridRow mVisibleDetailRow= null;

    //  Helper class
    internal class DragInfo
    {
      /// <summary>
      /// Holds either one item or, for a multi-row grid drag, the grid's whole SelectedItems
      /// collection. The drop handlers tell the two apart with "is IEnumerable" or "is ECG".
      /// </summary>
      public object DraggedItem
      {
        get;
      }

      /// <summary>
      /// The control the drag started from: dataGrid1, treeViewGroups or treeViewDeviceItems.
      /// DragEnter, DragOver and Drop compare it by reference to decide which moves are allowed.
      /// </summary>
      public object Src
      {
        get;
      }

      /// <summary>
      /// Number of rows carried: the SelectedItems count for a multi-row grid drag, otherwise 1.
      /// </summary>
      public int Count
      {
        get;
      }

      /// <summary>
      /// Wraps the payload so that a DataObject built from it can be found again with
      /// GetDataPresent(typeof(DragInfo)). The drop side works on this wrapper, not on a raw row or
      /// tree item.
      /// </summary>
      public DragInfo(object theItem, object theSource, int theCount = 1)
      {
        DraggedItem = theItem;
        Src = theSource;
        Count = theCount;
      }
    }

    #endregion
    /// <summary>
    /// Only the Loaded handler is attached here. Everything that reads Parent waits for Loaded,
    /// because Parent is set only once the control is placed in a tree.
    /// </summary>
    public CommissioningView()
    {
      InitializeComponent();
      Loaded += CommissioningView_Loaded;
    }
    private void CommissioningView_Loaded(object sender, RoutedEventArgs e)
    {
      // When the control is hosted in a ScrollViewer, it takes the viewport's size at load time so
      // it fills the visible area instead of growing with its content. Later viewport changes are
      // not followed.
      if ((Parent != null) && (Parent is ScrollViewer))
      {
        this.Width = (Parent as ScrollViewer).ViewportWidth;
        this.Height = (Parent as ScrollViewer).ViewportHeight;
      }
      // Falls back to the parent MainDialog's view model, whose ActiveDevice becomes the data
      // context. Every CanExecute handler casts that data context to ChannelManager. This cast
      // chain requires the parent to be a MainDialog whenever no data context was set.
      if (DataContext == null)
        DataContext = ((Parent as MainDialog).DataContext as DaliDcaVM).ActiveDevice;

      // register drag and drop events for DataGrid and TreeViews
      dataGrid1.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(Ctrl_PreviewMouseLeftButtonDown);
      // Ctrl_PreviewMouseLeftButtonDown and Ctrl_PreviewMouseMove are shared by the grid and both
      // trees, and the sender decides which StartDrag method runs. DragOver and Drop rules differ
      // per control.
      dataGrid1.PreviewMouseMove += new System.Windows.Input.MouseEventHandler(Ctrl_PreviewMouseMove);
      dataGrid1.DragOver += new System.Windows.DragEventHandler(DataGrid_DragOver);
      dataGrid1.Drop += new System.Windows.DragEventHandler(DataGrid_Drop);
      dataGrid1.ContextMenuOpening += new ContextMenuEventHandler(DataGrid1_ContextMenuOpening);

      treeViewGroups.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(Ctrl_PreviewMouseLeftButtonDown);
      treeViewGroups.PreviewMouseMove += new System.Windows.Input.MouseEventHandler(Ctrl_PreviewMouseMove);
      treeViewGroups.DragEnter += new System.Windows.DragEventHandler(TreeViewGroups_DragEnter);
      treeViewGroups.DragOver += new System.Windows.DragEventHandler(TreeViewGroups_DragOver);
      treeViewGroups.Drop += new System.Windows.DragEventHandler(TreeViewGroups_Drop);

      treeViewDeviceItems.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(Ctrl_PreviewMouseLeftButtonDown);
      // A right-click selects the item under the mouse first, so the context menu and the
      // CanExecute checks that read SelectedItem work on that item.
      treeViewDeviceItems.PreviewMouseRightButtonDown += new System.Windows.Input.MouseButtonEventHandler(TreeViewDeviceItems_PreviewMouseRightButtonDown);
      treeViewDeviceItems.PreviewMouseMove += new System.Windows.Input.MouseEventHandler(Ctrl_PreviewMouseMove);
      treeViewDeviceItems.DragEnter += new System.Windows.DragEventHandler(TreeViewDeviceItems_DragEnter);
      treeViewDeviceItems.DragOver += new System.Windows.DragEventHandler(TreeViewDeviceItems_DragOver);
      treeViewDeviceItems.Drop += new System.Windows.DragEventHandler(TreeViewDeviceItems_Drop);
      treeViewDeviceItems.ContextMenuOpening += new ContextMenuEventHandler(TreeViewDeviceItems_ContextMenuOpening);

      // Index 0 is set before SelectionChanged is subscribed, so the initial choice sends no blink
      // command. After that, each change re-blinks the selected device ECG.
      cbAutoBlink.SelectedIndex = 0;
      cbAutoBlink.SelectionChanged += new SelectionChangedEventHandler(CbAutoBlink_SelectionChanged);


      Command.RegisterBindings(this);

  }

  private void TreeViewDeviceItems_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      // Walks up from the clicked visual to its TreeViewItem. A click on empty tree space finds
      // none and changes nothing.
      TreeViewItem treeViewItem = WpfUtils.FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
      if (treeViewItem != null)
      {
        treeViewItem.Focus();
        treeViewItem.IsSelected = true;
      }
    }

    

    #region [events]

    private void RestoreMenuItem_Click(object sender, RoutedEventArgs e)
    {
      // The restore runs only after the user confirms with OK. The dialog is owned by the window
      // of the active UI.
      if (MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), Localization.XmlLangDictionary.Get("MSGBOX_RESTORE_CONFIRM", "All device data will be overwritten!\nAre you sure?"), Localization.XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
      {
        // The progress indicator comes from the active UI's data context. The work lambda receives
        // the view's DataContext as its argument and treats it as a ChannelManager. It logs the
        // message before calling Restore, so the message appears while the restore runs.
        ProgressTask task = new ProgressTask(DcaAppMain.Instance.ActiveUI.DataContext as IProgressIndicator);
        task.DoWork += new System.ComponentModel.DoWorkEventHandler((worker, param) =>
        {
          var channel = param.Argument as ChannelManager;
          (worker as IProgressIndicator).LogMessage(Localization.XmlLangDictionary.Get("LOG_EXEC_RESTORE", "Restoring device data"));
          channel.ActiveChannel.Restore(worker as IProgressIndicator);
        });
        task.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWork_Completed);
        task.RunWorkerAsync(DataContext);
        // The whole view is disabled while the job runs. BackgroundWork_Completed is the only
        // place in this class that enables it again.
        IsEnabled = false;
      }
    }

    private void ReplaceMenuItem_Click(object sender, RoutedEventArgs e)
    {
      // Same pattern as restore, except that the worker calls EasyReplace on the active channel.
      if (MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), Localization.XmlLangDictionary.Get("MSGBOX_REPLACE_CONFIRM", "Easy Replace will search for replaceable DALI devices!\nAre you sure?"), Localization.XmlLangDictionary.Get("MSGBOX_TITLE_CONFIRM", "Confirmation"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
      {
        ProgressTask task = new ProgressTask(DcaAppMain.Instance.ActiveUI.DataContext as IProgressIndicator);
        task.DoWork += new System.ComponentModel.DoWorkEventHandler((worker, param) =>
        {
          var channel = param.Argument as ChannelManager;
          (worker as IProgressIndicator).LogMessage(Localization.XmlLangDictionary.Get("LOG_EXEC_REPLACE", "Replacing device data"));
          channel.ActiveChannel.EasyReplace(worker as IProgressIndicator);
        });
        task.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWork_Completed);
        task.RunWorkerAsync(DataContext);
        IsEnabled = false;
      }
    }
    /// <summary>
    /// Bind commission start action to ToolBar button click. Handle exceptions with messagebox.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Commissioning_Click(object sender, RoutedEventArgs e)
    {
      // Nothing starts unless the data context is a ChannelManager, and the click is marked
      // handled either way.
      if (DataContext is ChannelManager)
      {
        ProgressTask task = new ProgressTask(DcaAppMain.Instance.ActiveUI.DataContext as IProgressIndicator);
        task.DoWork += new System.ComponentModel.DoWorkEventHandler(StartCommissioning);
        task.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWork_Completed);
        task.RunWorkerAsync(DataContext);
        IsEnabled = false;
      }
      e.Handled = true;
    }

    /// <summary>
    /// Bind new installation action to ToolBar button click. Handle exceptions with messagebox.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void NewInstallation_Click(object sender, RoutedEventArgs e)
    {
      if (DataContext is ChannelManager)
      {
        // StartNewInstall is queued only after a Yes answer. A No leaves the view enabled and
        // sends nothing.
        if (MessageBox.Show(Localization.XmlLangDictionary.Get("MSGBOX_TEXT_NEWINSTALLATION", "Do you really want to start a new installation?"), Localization.XmlLangDictionary.Get("MSGBOX_TITLE_NEWINSTALLATION", "New Installation"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
          ProgressTask task = new ProgressTask(DcaAppMain.Instance.ActiveUI.DataContext as IProgressIndicator);
          task.DoWork += new System.ComponentModel.DoWorkEventHandler(StartNewInstall);
          task.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWork_Completed);
          task.RunWorkerAsync(DataContext);
          IsEnabled = false;
        }
      }
      e.Handled = true;
    }
    private void CmdNewInstall_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      var channelMgr = DataContext as ChannelManager;
      // Allowed only when a ChannelManager exists and is not busy. Unlike the switch commands,
      // IsConnectionAvailable is not checked here.
      e.CanExecute = (channelMgr != null) ? !channelMgr.IsBusy : false;
      e.Handled = true;
    }

    /// <summary>
    /// Bind post install action from ToolBar button click. Handle exceptions with messagebox.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void PostInstallation_Click(object sender, RoutedEventArgs e)
    {

      if (DataContext is ChannelManager)
      {
        // confirmAction returns the chosen install type, and a negative result skips the job
        // entirely.
        var installType = Confirm.confirmAction(Localization.XmlLangDictionary.Get("MSGBOX_TITLE_POSTINSTALLATION", "Post Installation"));
        if (installType >= 0)
        {
          ProgressTask task = new ProgressTask(DcaAppMain.Instance.ActiveUI.DataContext as IProgressIndicator);
          // Two values must reach the worker, so they travel as an object array: [0] holds the
          // ChannelManager and [1] the int install type. StartPostInstall unpacks them by these
          // positions.
          object[] argument = { DataContext, installType };
          task.DoWork += new System.ComponentModel.DoWorkEventHandler(StartPostInstall);
          task.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWork_Completed);
          task.RunWorkerAsync(argument);
          IsEnabled = false;
        }
      }
    }
    /// <summary>
    /// PreviewCanExecute handler. Allow Post-Installation command only if active channel is valid.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdPostInstall_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      var channelMgr = DataContext as ChannelManager;
      e.CanExecute = (channelMgr != null) ? !channelMgr.IsBusy : false;
      e.Handled = true;
    }
    /// <summary>
    /// Start device synchronization.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Sync_Click(object sender, RoutedEventArgs e)
    {
      if (DataContext is ChannelManager)
      {
        ProgressTask task = new ProgressTask(DcaAppMain.Instance.ActiveUI.DataContext as IProgressIndicator);
        task.DoWork += new System.ComponentModel.DoWorkEventHandler(StartSynchronizing);
        task.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWork_Completed);
        task.RunWorkerAsync(DataContext);
        IsEnabled = false;
      }
    }
    /// <summary>
    /// Check if synchronize is allowed.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdSync_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      var channelMgr = DataContext as ChannelManager;
      e.CanExecute = (channelMgr != null) ? !channelMgr.IsBusy : false;
      e.Handled = true;
    }
    /// <summary>
    /// Read device status data.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void StatusMenuItem_Click(object sender, RoutedEventArgs e)
    {
      // GetDeviceStatus does nothing when its argument is not a ChannelManager. The view is still
      // disabled until the task completes.
      ProgressTask task = new ProgressTask(DcaAppMain.Instance.ActiveUI.DataContext as IProgressIndicator);
      task.DoWork += new System.ComponentModel.DoWorkEventHandler(GetDeviceStatus);
      task.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(BackgroundWork_Completed);
      task.RunWorkerAsync(DataContext);
      IsEnabled = false;
    }
    private void GetDeviceStatus(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
      var channelMngr = e.Argument as ChannelManager;
      if (channelMngr != null)
      {
        // GetConnection(true) supplies a connection that the using block disposes after
        // UpdateStatusData, even when that call throws. The catch reports the error through the
        // worker's IMessageDisplay, so the exception does not leave this handler.
        try
        {
          using (DeviceConnection deviceConnection = channelMngr.GetConnection(true /*construct internal*/))
          {
            channelMngr.ActiveChannel.UpdateStatusData(deviceConnection, sender as IProgressIndicator);
          }
        }
        catch (Exception ex)
        {
          ((IMessageDisplay)sender).ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
      }
    }
    /// <summary>
    /// Switch ECG command.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdSwitchEcg_Execute(object sender, ExecutedRoutedEventArgs e)
    {
      // The command can come from an element whose DataContext is the view's ChannelManager, in
      // which case the grid selection is used. It can also come from an element bound to an item,
      // such as a context menu entry, in which case that element's DataContext is the item.
      ControllerItem item = null;
      // for context menue we need value from datagrid item or treeview item ....
      if ((e.OriginalSource as FrameworkElement).DataContext is ChannelManager)
        item = dataGrid1.SelectedItem as ControllerItem;
      else // .... for context menue
        item = (e.OriginalSource as FrameworkElement).DataContext as ControllerItem;
      if (item != null)
      {
        // A DevECG is used as it is. An ECG must be assigned and is replaced by its DeviceEcg. An
        // unassigned ECG or any other ControllerItem ends the handler early without marking the
        // event handled.
        var deviceEcg = item as DevECG;
        if (deviceEcg == null)
        {
          if ((item is ECG) && (item as ECG).IsAssigned)
            deviceEcg = (item as ECG).DeviceEcg;
          else
            return;
        }

        // e.Parameter is converted to the int mode that SwitchLight reads. For example, a
        // parameter of "2" becomes 2 and selects the Blink command with 0x40 added to the index.
        SwitchLight(Convert.ToInt32(e.Parameter), deviceEcg);
      }
      e.Handled = true;
    }
    /// <summary>
    /// PreviewCanExecute handler. Allow device command if connection is available.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdSwitchEcg_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      var channelMngr = DataContext as ChannelManager;
      // Requires a ChannelManager that is not busy and has a connection, and the source then
      // narrows the result. From the grid, the selected ECG must be assigned. From the device
      // tree, something must be selected. Any other source keeps the first result.
      bool isEnabled = (channelMngr != null) ? !channelMngr.IsBusy && channelMngr.IsConnectionAvailable : false;
      if (isEnabled)
      {
        if (e.OriginalSource == dataGrid1)
        {
          var light = dataGrid1.SelectedItem as ECG;
          isEnabled = (light != null) ? light.IsAssigned : false;
        }
        else if (e.OriginalSource == treeViewDeviceItems)
          isEnabled = treeViewDeviceItems.SelectedItem != null;
      }
      e.CanExecute = isEnabled;
      e.Handled = true;
    }
    /// <summary>
    /// Switch group command.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdSwitchGroup_Execute(object sender, ExecutedRoutedEventArgs e)
    {
      // The group comes from the source element's DataContext, so a source not bound to a Group
      // passes null, which SwitchGroup ignores.
      SwitchGroup(Convert.ToInt32(e.Parameter), (e.OriginalSource as FrameworkElement).DataContext as Group);
      e.Handled = true;
    }
    /// <summary>
    /// PreviewCanExecute handler. Allow device command if connection is available.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdSwitchGroup_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      var channelMgr = DataContext as ChannelManager;
      e.CanExecute = channelMgr != null ? !channelMgr.IsBusy && channelMgr.IsConnectionAvailable : false;
      e.Handled = true;
    }
    /// <summary>
    /// Broadcast command.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdBroadcast_Execute(object sender, ExecutedRoutedEventArgs e)
    {
      // e.Parameter becomes the mode that SwitchBroadcast maps to a command and value.
      SwitchBroadcast(Convert.ToInt32(e.Parameter));
      e.Handled = true;
    }
    /// <summary>
    /// PreviewCanExecute handler. Allow broadcast if connection is available.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdBroadcast_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      var channelMgr = DataContext as ChannelManager;
      e.CanExecute = channelMgr != null ? !channelMgr.IsBusy && channelMgr.IsConnectionAvailable : false;
      e.Handled = true;
    }
    /// <summary>
    /// Unlink EcG from group command. Item must be selected and allowed for sync.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdUnlinkEcg_Execute(object sender, ExecutedRoutedEventArgs e)
    {
      // Only the grid selection is considered. UnlinkGroup runs only when that ECG currently has a
      // group, which is the same condition that CmdUnlinkEcg_CanExecute checks.
      var ecg = dataGrid1.SelectedItem as ECG;
      if ((ecg != null) && ecg.HasGroup)
      {
        ecg.UnlinkGroup();
      }
      e.Handled = true;
    }
    /// <summary>
    /// PreviewCanExecute handler.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdUnlinkEcg_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      var channel = DataContext as ChannelManager;
      bool isEnabled = (channel != null) ? !channel.IsBusy : false;
      if (isEnabled)
      {
        var ecg = dataGrid1.SelectedItem as ECG;
        isEnabled = (ecg != null) ? ecg.HasGroup : false;
      }
      e.CanExecute = isEnabled;
      e.Handled = true;
    }
    /// <summary>
    /// Delete EcG. Device ECG item must be selected and network connection is available.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdDeleteEcg_Execute(object sender, ExecutedRoutedEventArgs e)
    {
      var channelMgr = DataContext as ChannelManager;
      var device = treeViewDeviceItems.SelectedItem as DevECG;
      // The conditions are evaluated left to right, so the confirmation dialog appears only when a
      // ChannelManager exists and a DevECG is selected in the device tree.
      if ((channelMgr != null) && (device != null) && MessageBox.Show(Localization.XmlLangDictionary.Get("MSGBOX_TEXT_INITIALIZEECG", "Do you really want to delete this ECG?\nAfter initialization the ECG can be found via a new postinstalation only!"), Localization.XmlLangDictionary.Get("MSGBOX_TITLE_INITIALIZEECG", "Initialize ECG"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
      {
        try
        {
          using (DeviceConnection deviceConnection = channelMgr.GetConnection(true /*construct internal*/))
          {
            // The local entry is deleted only if SendCommand returns true for RemoveShortAdr. On
            // false or on an exception the device tree stays unchanged. For a DevECG with Index 7,
            // Param1 is 7.
            if (channelMgr.ActiveChannel.SendCommand(new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.RemoveShortAdr, Param1 = (byte)device.Index, Param2 = 0 }, deviceConnection))
            {
              channelMgr.ActiveChannel.DeleteDeviceECG(device);
            }
          }
        }
        catch (Exception ex)
        {
          DcaAppMain.Instance.ActiveUI.ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
      }
      e.Handled = true;
    }
    /// <summary>
    /// PreviewCanExecute handler. Device ECG item must be selected.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdDeleteEcg_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      var channelMgr = DataContext as ChannelManager;
      bool isEnabled = (channelMgr != null) ? !channelMgr.IsBusy : false;
      if (isEnabled)
        isEnabled = treeViewDeviceItems.SelectedItem is DevECG;
      e.CanExecute = isEnabled;
      e.Handled = true;
    }
    /// <summary>
    /// Converter inhibit. Command depends on channel connection availability.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdConverterInhibit_Execute(object sender, ExecutedRoutedEventArgs e)
    {
      var channelMgr = DataContext as ChannelManager;
      try
      {
        using (DeviceConnection deviceConnection = channelMgr.GetConnection(true /*construct internal*/))
        {
          // Param1 and Param2 are both 0. The result of SendCommand is ignored, and only
          // exceptions are shown to the user.
          channelMgr.ActiveChannel.SendCommand(new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.ConverterInhibit, Param1 = 0, Param2 = 0 }, deviceConnection);
        }
      }
      catch (Exception ex)
      {
        DcaAppMain.Instance.ActiveUI.ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
      }

      e.Handled = true;
    }
    /// <summary>
    /// PreviewCanExecute handler. Allow converter inhibit if connection is available.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdConverterInhibit_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      var channelMgr = DataContext as ChannelManager;
      e.CanExecute = channelMgr != null ? !channelMgr.IsBusy && channelMgr.IsConnectionAvailable : false;
      e.Handled = true;
    }

    private void CmdExecFuncTest_Execute(object sender, ExecutedRoutedEventArgs e)
    {
      DevECG deviceEcg = null;
      // A StackPanel source makes the device tree's selection the target. From the grid, only an
      // assigned ECG yields a DevECG. Any other source leaves deviceEcg null, so nothing is sent.
      if (e.OriginalSource is StackPanel)
        deviceEcg = treeViewDeviceItems.SelectedItem as DevECG;
      else if (e.OriginalSource == dataGrid1)
      {
        var ecg = (dataGrid1.SelectedItem as ECG);
        if((ecg != null) && ecg.IsAssigned )
          deviceEcg = ecg.DeviceEcg;
      }
      if (deviceEcg != null)
      {
        Exec_FuncTest(deviceEcg);
      }
      e.Handled = true;
    }

    private void CmdExecFuncTest_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      var channelMgr = DataContext as ChannelManager;
      bool isEnabled = (channelMgr != null) ? !channelMgr.IsBusy && channelMgr.IsConnectionAvailable : false;
      if (isEnabled )
      {
        // Uses the same source test as the Execute handler. For the grid, any selected row enables
        // the command.
        if (e.OriginalSource is StackPanel)
          isEnabled = treeViewDeviceItems.SelectedItem != null;
        else if (e.OriginalSource == dataGrid1)
          isEnabled = dataGrid1.SelectedItem != null;      
      }
      e.CanExecute = isEnabled;
      e.Handled = true;
    }
    #endregion

    private void DataGrid_DragOver(object sender, DragEventArgs e)
    {
      // The effect starts as None, so unknown payloads are refused. Only drags from the two trees
      // are accepted as Move, and the event is marked handled only for DragInfo payloads.
      e.Effects = DragDropEffects.None;
      if (e.Data.GetDataPresent(typeof(DragInfo)))
      {
        var info = e.Data.GetData(typeof(DragInfo)) as DragInfo;
        if ((info.Src == treeViewDeviceItems) || (info.Src == treeViewGroups))
        {
          e.Effects = DragDropEffects.Move;
        }
        e.Handled = true;
      }

    }
    private void DataGrid_StartDrag(DataGrid theSender, MouseEventArgs e)
    {
      mIsDragging = true;
      try
      {
        // With several rows selected, DraggedItem is the SelectedItems collection itself and Count
        // is its size; with one row, DraggedItem is SelectedItem and Count is 1. For example,
        // three selected rows give DraggedItem = SelectedItems and Count = 3.
        if (theSender.SelectedItems.Count > 0)
        {
          var dragData = theSender.SelectedItems.Count > 1 ? new DataObject(new DragInfo(theSender.SelectedItems, theSender, theSender.SelectedItems.Count)) : new DataObject(new DragInfo(theSender.SelectedItem, theSender, 1));
          if (dragData != null)
          {
            // Any open detail row is collapsed and forgotten before the drag starts.
            if(mVisibleDetailRow != null )
            {
              mVisibleDetailRow.DetailsVisibility = Visibility.Collapsed;
              mVisibleDetailRow = null;
            }
            // A right-button drag offers Copy, Move and Scroll, while a left-button drag offers
            // Move only.
            DragDropEffects effects = (e.RightButton == MouseButtonState.Pressed) ? DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Scroll : DragDropEffects.Move;
            // DoDragDrop blocks until the drop ends. That is why mIsDragging stays true for the
            // whole drag and is reset in finally, even if a drop handler throws.
            DragDrop.DoDragDrop(theSender, dragData, effects);
          }
          e.Handled = true;
        }
      }
      finally
      {
        mIsDragging = false;
      }
    }

    private void DataGrid_Drop(object sender, DragEventArgs e)
    {
      if (e.Data.GetDataPresent(typeof(DragInfo)))
      {
        var info = e.Data.GetData(typeof(DragInfo)) as DragInfo;
        if (info != null)
        {
          // channelMgr is used only in the branch below where a grid row is the target.
          var channelMgr = DataContext as ChannelManager;
          // check if drop source is tree view item...
          if (info.Src == treeViewGroups)
          {
            //We unlink only erge via darg from group tree
            if (info.DraggedItem is ECG)
              (info.DraggedItem as ECG).UnlinkGroup();
            else if (info.DraggedItem is Group)
            {
              // Dragging a group node from the group tree onto the grid unlinks every ECG in that
              // group. Dragging a single ECG node unlinks just that ECG.
              foreach (var item in (info.DraggedItem as Group).ECGs)
              {
                item.UnlinkGroup();
              }
            }
          }
          else
          {
            // The drop point is hit-tested to find the grid row under the mouse. A drop that finds
            // no row, or a row not holding an ECG, does nothing.
            Point position = e.GetPosition(sender as IInputElement);
            DataGridRow gridRow = WpfUtils.FindAncestor<DataGridRow>(VisualTreeHelper.HitTest(sender as Visual, position).VisualHit);

            if (gridRow != null)
            {
              var ctrlItem = gridRow.DataContext as ControllerItem;
              if ((ctrlItem != null) && (ctrlItem is ECG))
              {
                var ecg = ctrlItem as ECG;
                // From the trees, any target ECG qualifies. From the grid itself, only the row
                // that was dragged qualifies.
                if ((info.Src != dataGrid1) || (ecg == info.DraggedItem))
                {
                  var devecg = info.DraggedItem as DevECG;
                  if (devecg != null)
                  {
                    // MatchType compares the target ECG with the device ECG. Only a match is
                    // assigned; otherwise an error dialog appears and nothing changes. After
                    // AssignEcg, the device is blinked with mode 4 only when the drag came from
                    // the device tree, the auto-blink combo is at index 1 and the device tree then
                    // holds no items.
                    if (ecg.MatchType(devecg))
                    {
                      channelMgr.ActiveChannel.AssignEcg(ecg, devecg);
                      if ((info.Src == treeViewDeviceItems) && (cbAutoBlink.SelectedIndex == 1) && (treeViewDeviceItems.Items.Count == 0))
                        SwitchLight(4, devecg);
                    }
                    else
                      MessageBox.Show(Window.GetWindow(DcaAppMain.Instance.ActiveUI), Localization.XmlLangDictionary.Get("MSGBOX_TEXT_MATCHERR", "Device type does not match ETS configuration. Assignment ignored."), Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OKCancel, MessageBoxImage.Hand);
                  }
                }
                // in any case keep it selected .... other behavior because of unwanted EditMode....
                dataGrid1.SelectedItem = ecg;
              }
            }
          }
        }

        e.Handled = true;
      }
    }

    private void DataGrid1_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
      // With no selected row, marking the event handled suppresses the menu.
      if (dataGrid1.SelectedItem != null)
      {
        var ecg = (dataGrid1.SelectedItem as ECG);
        // The ecgContextMenu resource is shared with TreeViewDeviceItems_ContextMenuOpening, so
        // its items are addressed by position from the end. The second last item shows only when
        // the ECG has a group, the last item is hidden, and the fourth last follows
        // DeviceEcg.IdentSearchVisibility. For a menu of 6 items these are indexes 4, 5 and 2.
        // Reordering the menu in XAML changes which items these lines affect.
        ContextMenu ctxMenu = (ContextMenu)this.Resources["ecgContextMenu"];
        (ctxMenu.Items[ctxMenu.Items.Count - 2] as MenuItem).Visibility = ecg.HasGroup ? Visibility.Visible : Visibility.Collapsed;
        (ctxMenu.Items[ctxMenu.Items.Count - 1] as MenuItem).Visibility = Visibility.Collapsed;
        (ctxMenu.Items[ctxMenu.Items.Count - 4] as MenuItem).Visibility = ecg.IsAssigned ? ecg.DeviceEcg.IdentSearchVisibility : Visibility.Collapsed;
      }
      else
        e.Handled = true;
    }

    private void DataGridRow_DblClicked(object sender, MouseButtonEventArgs e)
    {
      // Toggles a single detail panel. Double-clicking assigned row A shows its details and
      // records A. Double-clicking A again collapses it and clears the record. Double-clicking
      // assigned row B while A is open collapses A and shows B. Unassigned rows only collapse the
      // open panel.
      var ecg = dataGrid1.SelectedItem as ECG;
      if (ecg != null)
      {
        if (mVisibleDetailRow != null)
          mVisibleDetailRow.DetailsVisibility = Visibility.Collapsed;
        if (ecg.IsAssigned)
        {
          DataGridRow theRow = (sender as DataGridRow);
          if (mVisibleDetailRow != theRow)
          {
            theRow.DetailsVisibility = Visibility.Visible;
            mVisibleDetailRow = theRow;
          }
          else
            mVisibleDetailRow = null;
        }
      }
    }

    #region [common]
    private void BackgroundWork_Completed(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
    {
      // Re-enables the view first, then reports any exception that escaped the work handler.
      // Handlers that catch their own errors never reach this message.
      IsEnabled = true;
      if (e.Error != null)
      {
        DcaAppMain.Instance.ActiveUI.ShowMessageBox(e.Error.Message, Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }

    private void StartCommissioning(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
      // There is no try/catch here, so a failure in GetConnection or Commissioning leaves the
      // worker and arrives here as e.Error in BackgroundWork_Completed.
      var channelMngr = e.Argument as ChannelManager;
      if (channelMngr != null)
      {
        using (DeviceConnection deviceConnection = channelMngr.GetConnection(true /*construct internal*/))
        {
          channelMngr.ActiveChannel.Commissioning(deviceConnection, sender as IProgressIndicator);
        }
      }
    }

    private void StartNewInstall(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
      var channelMngr = e.Argument as ChannelManager;
      // execute NewInstall 
      if (channelMngr != null)
      {
        try
        {
          using (DeviceConnection deviceConnection = channelMngr.GetConnection(true /*construct internal*/))
          {
            (sender as IProgressIndicator).LogMessage(Localization.XmlLangDictionary.Get("LOG_EXEC_NEWINSTALL", "Executing new install action"));

            // Each step runs only if the previous one returned true. The order is: send
            // NewInstallation, call InitSync, run WaitForAnswer with 300 and the progress text
            // "Found ECGs...({0})", then run Synchronize on the same connection.
            if (channelMngr.ActiveChannel.SendCommand(new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.NewInstallation, Param1 = 0, Param2 = 0 }, deviceConnection))
            {
              channelMngr.ActiveChannel.InitSync();
              if (channelMngr.ActiveChannel.WaitForAnswer(deviceConnection, 300, sender as IProgressIndicator, Localization.XmlLangDictionary.Get("PROGRESS_FOUNDECG", "Found ECGs...({0})")))
              {
                channelMngr.ActiveChannel.Synchronize(deviceConnection, sender as IProgressIndicator);
              }
            }
          }
        }
        catch (Exception ex)
        {
          ((IMessageDisplay)sender).ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
      }
    }

    private void StartPostInstall(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
      // Unpacks the array built in PostInstallation_Click by position. The cast to byte keeps only
      // the low byte in the default unchecked context, so 2 stays 2 but 258 also becomes 2.
      var args = e.Argument as object[];
      var channelMngr = args[0] as ChannelManager;
      byte installType = (byte)((int)args[1]);
      if (channelMngr != null)
      {
        try
        {
          using (DeviceConnection deviceConnection = channelMngr.GetConnection(true /*construct internal*/))
          {
            (sender as IProgressIndicator).LogMessage(Localization.XmlLangDictionary.Get("LOG_EXEC_POSTINSTALL", "Executing new post-install action"));
            if (channelMngr.ActiveChannel.SendCommand(new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.PostInstallation, Param1 = installType, Param2 = 0 }, deviceConnection))
            {
              // Unlike new installation, no InitSync precedes the wait. The progress text puts
              // removed ECGs in {0} and found ECGs in {1}.
              if (channelMngr.ActiveChannel.WaitForAnswer(deviceConnection, 300, sender as IProgressIndicator, Localization.XmlLangDictionary.Get("PROGRESS_FOUNDECGPOST", "Found ECGs...({1})/Removed ECGs...({0})")))
              {
                channelMngr.ActiveChannel.Synchronize(deviceConnection, sender as IProgressIndicator);
              }
            }


          }
        }
        catch (Exception ex)
        {
          ((IMessageDisplay)sender).ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
      }
    }

    private void StartSynchronizing(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
      var channelMgr = e.Argument as ChannelManager;
      if (channelMgr != null)
      {
        // Any exception is replaced by the fixed localized "Check phy. address" message, and the
        // original exception message is not shown.
        try
        {
          using (DeviceConnection deviceConnection = channelMgr.GetConnection(true /*construct internal*/))
          {
            (sender as IProgressIndicator).LogMessage(Localization.XmlLangDictionary.Get("LOG_EXEC_SYNC", "Executing device synchronization action"));
            channelMgr.ActiveChannel.Synchronize(deviceConnection, sender as IProgressIndicator);
          }
        }
        catch (Exception )
        {
          ((IMessageDisplay)sender).ShowMessageBox(string.Format(Localization.XmlLangDictionary.Get("MSGBOX_TEXT_SYNCERROR", "Check phy. address")), Localization.XmlLangDictionary.Get("MSGBOX_TITLE_SYNCERROR", "Sync Error"), MessageBoxButton.OK, MessageBoxImage.None);
        }
      }
    }
    private void SwitchLight(int theMode, DevECG theLight)
    {
      if (theLight != null)
      {
        var channelMgr = DataContext as ChannelManager;
        try
        {
          // Param1 starts as the ECG index and Param2 as 0. Mode 1 sets Param2 to 0xff. Mode 2 or
          // 4 switches to Blink and ORs 0x40 or 0x80 into Param1, so index 5 gives 0x45 or 0x85.
          // Any other mode sends SetEcgValue with Param2 still 0.
          ETSParameters.CommandProp cmd = new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.SetEcgValue, Param1 = (byte)theLight.Index, Param2 = 0 };
          if (theMode == 1)
            cmd.Param2 = 0xff;
          else if (theMode == 2)
          {
            cmd.Cmd = ETSParameters.DeviceCommand.Blink;
            cmd.Param1 |= 0x40;
          }
          else if (theMode == 4)
          {
            cmd.Cmd = ETSParameters.DeviceCommand.Blink;
            cmd.Param1 |= 0x80;
          }
          // Sent with a null connection rather than one from GetConnection. Exceptions are shown
          // under the sync-error caption.
          channelMgr.ActiveChannel.SendCommand(cmd, null);
        }
        catch (Exception ex)
        {
          DcaAppMain.Instance.ActiveUI.ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("MSGBOX_TITLE_SYNCERROR", "Sync Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
      }
    }
    private void SwitchGroup(int theMode, Group theGroup)
    {
      if (theGroup != null)
      {
        var channelMgr = DataContext as ChannelManager;
        try
        {
          // Works like SwitchLight but uses the group index and SetGroupValue. Mode 2 blinks with
          // the plain index and mode 4 ORs in 0x80, so group 3 gives Param1 3 or 0x83.
          ETSParameters.CommandProp cmd = new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.SetGroupValue, Param1 = (byte)theGroup.Index, Param2 = 0 };
          if (theMode == 1)
            cmd.Param2 = 0xff;
          else if (theMode == 2)
          {
            cmd.Cmd = ETSParameters.DeviceCommand.Blink;
          }
          else if (theMode == 4)
          {
            cmd.Cmd = ETSParameters.DeviceCommand.Blink;
            cmd.Param1 |= 0x80;
          }
          channelMgr.ActiveChannel.SendCommand(cmd, null);
        }
        catch (Exception ex)
        {
          DcaAppMain.Instance.ActiveUI.ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("MSGBOX_TITLE_SYNCERROR", "Sync Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
      }
    }
    private void SwitchBroadcast(int theMode)
    {
      var channelMgr = DataContext as ChannelManager;
      try
      {
        // Here the value sits in Param1, not Param2. Mode 1 gives SetAllEcg with 0xff. Mode 2
        // gives Blink with 0xff. Mode 3 or higher gives Blink with 0x80. Mode 0 or a negative mode
        // gives SetAllEcg with 0.
        ETSParameters.CommandProp cmd = new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.SetAllEcg, Param1 = 0, Param2 = 0 };
        if (theMode == 1)
          cmd.Param1 = 0xff;
        else if (theMode >= 2)
        {
          cmd.Cmd = ETSParameters.DeviceCommand.Blink;
          cmd.Param1 = (byte)((theMode == 2) ? 0xff : 0x80);
        }
        channelMgr.ActiveChannel.SendCommand(cmd, null);
      }
      catch (Exception ex)
      {
        DcaAppMain.Instance.ActiveUI.ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("MSGBOX_TITLE_SYNCERROR", "Sync Error"), MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }
    private void Exec_FuncTest(DevECG theEcg)
    {
      var channelMgr = DataContext as ChannelManager;
      try
      {
        using (DeviceConnection deviceConnection = channelMgr.GetConnection(true /*construct internal*/))
        {
          // The converter status is read at Index + 1 (index 0 reads element 1) with a count of 1.
          // A reply whose length differs from ByteCount for that property type sends nothing.
          var propBuffer = deviceConnection.ReadProperty(DeviceConnection.PropertyType.PropertyTypeConverterStatus, (ushort)(theEcg.Index + 1), 1);
          //If TT sack size OK check for busy state
          if (propBuffer.Length == DeviceConnection.ByteCount(DeviceConnection.PropertyType.PropertyTypeConverterStatus))
          {
            var convStatus = Utils.ToStructure<ETSParameters.ConvStatusProp>(propBuffer);
            // ConverterTest is sent only when no function test is running and none is pending;
            // otherwise the request is dropped without a message.
            if ((convStatus.State != ETSParameters.ConvMachineState.FT_Running) && ((convStatus.Flags & ETSParameters.ConvMachineFlags.FT_Pending) == 0))
            {
              channelMgr.ActiveChannel.SendCommand(new ETSParameters.CommandProp { Cmd = ETSParameters.DeviceCommand.ConverterTest, Param1 = (byte)theEcg.Index, Param2 = 0 }, deviceConnection);
            }
          }
        }
      }
      catch (Exception ex)
      {
        DcaAppMain.Instance.ActiveUI.ShowMessageBox(ex.Message, Localization.XmlLangDictionary.Get("DIALOG_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }

    #endregion

    #region [Filter for combo box notifications]
    private void CbAutoBlink_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // Changing the auto-blink combo re-blinks the current device tree selection: index 0 sends
      // mode 4, and any other index sends mode 2. A selection that is not a DevECG is ignored.
      if ( treeViewDeviceItems.SelectedItem != null )
      {
        var ecg = treeViewDeviceItems.SelectedItem as DevECG;
        if (ecg != null)
        {
          if(cbAutoBlink.SelectedIndex == 0)
            SwitchLight(4, ecg);
          else
            SwitchLight(2, ecg);
        }     
      }
      e.Handled = true;
    }
    #endregion

    #region [Filter for tree view notifications]
    private void TreeViewDeviceItems_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      // With the combo above index 0, each newly selected DevECG is blinked in mode 2. At index 0,
      // changing the selection sends nothing.
      if ((sender == treeViewDeviceItems) && (treeViewDeviceItems.SelectedItem != null))
      {
        var ecg = treeViewDeviceItems.SelectedItem as DevECG;
        if((ecg != null) && (cbAutoBlink.SelectedIndex > 0))
          SwitchLight(2, ecg);

      }
    }


    #endregion

    #region [dragdrop groups]
    private void Ctrl_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      // GetPosition(null) is relative to the window, the same reference Ctrl_PreviewMouseMove
      // uses, so the two points can be compared.
      mStartPoint = e.GetPosition(null);
    }

    private void Ctrl_PreviewMouseMove(object sender, MouseEventArgs e)
    {
      // No drag starts while a grid cell is being edited or while another drag is running. Presses
      // on scrollbar parts are skipped, so scrolling never starts a drag.
      if (!IsEditing && !mIsDragging && (e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed))
      {
        
        if (e.OriginalSource is System.Windows.Controls.Primitives.Thumb || e.OriginalSource is ScrollViewer || e.OriginalSource is System.Windows.Controls.Primitives.Track || e.OriginalSource is System.Windows.Controls.Primitives.RepeatButton)
          return;
        Point position = e.GetPosition(null);
        // A drag starts once either axis moves further than the system minimum. With a limit of 4,
        // a move from (100,100) to (102,106) starts a drag, because 6 exceeds 4 even though 2 does
        // not.
        if (Math.Abs(position.X - mStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
            Math.Abs(position.Y - mStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
        {
          Point mousePosition = e.GetPosition(sender as IInputElement);
          // The hit test checks that the mouse is over a tree item or a grid row, so moves over
          // empty space start nothing.
          HitTestResult data = VisualTreeHelper.HitTest(sender as Visual, mousePosition);
          if (data != null && data.VisualHit != null)
          {
            if (sender is TreeView)
            {
              TreeViewItem treeViewItem = WpfUtils.FindAncestor<TreeViewItem>(data.VisualHit);
              if (treeViewItem != null)
              {
                Treeview_StartDrag(sender as TreeView, e);
                e.Handled = true;
              }
            }
            else if (sender is DataGrid)
            {
              DataGridRow gridRow = WpfUtils.FindAncestor<DataGridRow>(data.VisualHit);
              if (gridRow != null)
              {
                DataGrid_StartDrag(sender as DataGrid, e);
                e.Handled = true;
              }
            }

          }
        }

      }
    }

    //MouseMove start drag operation ans package dragged treeview item in DragInfo instance
    private void Treeview_StartDrag(TreeView theSender, MouseEventArgs e)
    {
      mIsDragging = true;
      try
      {
        // The drag carries the tree's SelectedItem, with a count of 1.
        object treeItem = theSender.SelectedItem;
        if (treeItem != null)
        {
          var dragData = new DataObject(new DragInfo(treeItem, theSender, 1));
          if (dragData != null)
          {
            DragDropEffects effects = (e.RightButton == MouseButtonState.Pressed) ? DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Scroll : DragDropEffects.Move;
            try
            {
              // An ArgumentOutOfRangeException from DoDragDrop is caught and ignored, which ends
              // the drag without a message. Other exceptions still pass through the finally that
              // clears mIsDragging.
              DragDrop.DoDragDrop(theSender, dragData, effects);
            }
            catch (ArgumentOutOfRangeException)
            {
            }
          }
          e.Handled = true;
        }
      }
      finally
      {
        mIsDragging = false;
      }
    }

    private void TreeViewGroups_DragEnter(object sender, DragEventArgs e)
    {
      if (e.Data.GetDataPresent(typeof(DragInfo)))
      {
        var info = e.Data.GetData(typeof(DragInfo)) as DragInfo;
        // The group tree accepts drags from the grid and from itself. Any other source gets None.
        if ((info.Src == dataGrid1) || (info.Src == sender))
        {
          e.Effects = DragDropEffects.Move;
        }
        else
          e.Effects = DragDropEffects.None;
        e.Handled = true;
      }
    }

    private void TreeViewGroups_DragOver(object sender, DragEventArgs e)
    {
      try
      {
        if (e.Data.GetDataPresent(typeof(DragInfo)))
        {
          var info = e.Data.GetData(typeof(DragInfo)) as DragInfo;
          // dont drag from device list and dont move a group...
          if ((info.Src == treeViewDeviceItems) || ((info.Src == treeViewGroups) && (info.DraggedItem is Group)))
            e.Effects = DragDropEffects.None;
          e.Handled = true;
        }
      }
      catch (Exception )
      {

      }
    }

    private bool abortGroupAssign()
    {
      var channelMgr = DataContext as ChannelManager;
      // Returns true, meaning abort, only when the channel allows notifications and the user
      // declines the warning. With notifications off, it returns false without showing a dialog.
      return ((channelMgr == null) || channelMgr.ActiveChannel.AllowNotification) && !MsgBox.showDialog(channelMgr.ActiveChannel, Localization.XmlLangDictionary.Get("DIALOG_CAPTION_WARN", "Warning"), Localization.XmlLangDictionary.Get("MSGBOX_TEXT_DELETEGROUPADDRESS", "This modification may unlink group addresses!\nDo you really want to continue?"));
    }

    private void TreeViewGroups_Drop(object sender, DragEventArgs e)
    {
      if (e.Data.GetDataPresent(typeof(DragInfo)))
      {
        var info = e.Data.GetData(typeof(DragInfo)) as DragInfo;
        e.Handled = true;

        // The drop target is the tree item under the mouse, found by hit test, and its DataContext
        // decides the branch. A Group receives the ECGs directly, while an ECG node passes them to
        // its own Group.
        Point position = e.GetPosition(sender as IInputElement);
        TreeViewItem treeViewItem = WpfUtils.FindAncestor<TreeViewItem>(VisualTreeHelper.HitTest(sender as Visual, position).VisualHit);
        if (treeViewItem != null)
        {
          var item = treeViewItem.DataContext as ControllerItem;
          if (item != null)
          {
            if (item is Group)
            {
              if (info.DraggedItem is IEnumerable)
              {
                // The warning is asked at most once per drop, the first time an ECG without a
                // group is reached. For rows A (grouped), B and C (both ungrouped): A is added,
                // the warning comes before B, and on confirmation B and C are added. Declining
                // returns at once, and A stays added.
                bool unlinkInfoHasbeenShown = false;
                foreach (var subitem in (info.DraggedItem as IEnumerable))
                {
                  var ecg = subitem as ECG;
                  if (ecg != null)
                  {
                    if (!unlinkInfoHasbeenShown && !ecg.HasGroup)
                    {
                      if (abortGroupAssign())
                        return;
                      unlinkInfoHasbeenShown = true;
                    }
                    (item as Group).AddECG(ecg);
                  }
                }
              }
              else if (info.DraggedItem is ECG)
              {
                var ecg = info.DraggedItem as ECG;
                if (ecg != null)
                {
                  // A single ECG that has no group yet needs confirmation. An ECG that already has
                  // a group moves without a dialog.
                  if (!ecg.HasGroup)
                  {
                    if (abortGroupAssign())
                      return;
                  }
                  (item as Group).AddECG(ecg);
                }
              }
            }
            else if (item is ECG)
            {
              // Same rules as the Group branch, but the target is the Group of the ECG that was
              // dropped on.
              if (info.DraggedItem is IEnumerable)
              {
                bool unlinkInfoHasbeenShown = false;
                foreach (var subitem in (info.DraggedItem as IEnumerable))
                {
                  var ecg = subitem as ECG;
                  if (ecg != null)
                  {
                    if (!unlinkInfoHasbeenShown && !ecg.HasGroup)
                    {
                      if (abortGroupAssign())
                        return;
                      unlinkInfoHasbeenShown = true;
                    }
                    (item as ECG).Group.AddECG(ecg);
                  }
                }
              }
              else if (info.DraggedItem is ECG)
              {
                var ecg = info.DraggedItem as ECG;
                if (ecg != null)
                {
                  if (!ecg.HasGroup)
                  {
                    if (abortGroupAssign())
                      return;
                  }
                  (item as ECG).Group.AddECG(ecg);
                }
              }
            }
          }
        }
      }
    }
    #endregion

    #region [dragdrop devices]

    private void TreeViewDeviceItems_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
      if (treeViewDeviceItems.SelectedItem != null)
      {
        // The device tree's settings for the shared menu: the second last item is hidden, the last
        // is shown, and the fourth last follows the DevECG's IdentSearchVisibility. Without a
        // selection, the menu is suppressed.
        ContextMenu ctxMenu = (ContextMenu)this.Resources["ecgContextMenu"];
        (ctxMenu.Items[ctxMenu.Items.Count - 2] as MenuItem).Visibility = Visibility.Collapsed;
        (ctxMenu.Items[ctxMenu.Items.Count - 1] as MenuItem).Visibility = Visibility.Visible;
        
        var ecgItem = treeViewDeviceItems.SelectedItem as DevECG;
        if (ecgItem != null)
        {
          (ctxMenu.Items[ctxMenu.Items.Count - 4] as MenuItem).Visibility = ecgItem.IdentSearchVisibility;
        }
      }
      else
      {
        e.Handled = true;
      }

    }

    private void TreeViewDeviceItems_DragEnter(object sender, DragEventArgs e)
    {
      // Only a single assigned ECG is accepted. A multi-row drag carries a collection and is
      // refused.
      e.Effects = DragDropEffects.None;
      if (e.Data.GetDataPresent(typeof(DragInfo)))
      {
        var info = e.Data.GetData(typeof(DragInfo)) as DragInfo;
        if (info.DraggedItem is ECG)
        {
          var dragEcg = info.DraggedItem as ECG;
          if ((dragEcg != null) && dragEcg.IsAssigned)
            e.Effects = DragDropEffects.Move;
        }
        e.Handled = true;
      }
    }

    private void TreeViewDeviceItems_DragOver(object sender, DragEventArgs e)
    {
      try
      {
        if (e.Data.GetDataPresent(typeof(DragInfo)))
        {
          var info = e.Data.GetData(typeof(DragInfo)) as DragInfo;
          // Refuses drags from this tree and from the group tree, and refuses unassigned ECGs. Any
          // exception is swallowed like in TreeViewGroups_DragOver.
          if ((info.Src == treeViewDeviceItems) || (info.Src == treeViewGroups) || ((info.DraggedItem is ECG) && !(info.DraggedItem as ECG).IsAssigned))
            e.Effects = DragDropEffects.None;
          e.Handled = true;
        }
      }
      catch (Exception )
      {

      }
    }

    private void TreeViewDeviceItems_Drop(object sender, DragEventArgs e)
    {
      if (e.Data.GetDataPresent(typeof(DragInfo)))
      {
        // Dropping an ECG on the device tree undoes its assignment through UnassignEcg. The drop
        // position is not used.
        var info = e.Data.GetData(typeof(DragInfo)) as DragInfo;
        if (info.DraggedItem is ECG)
        {
          var ecg = info.DraggedItem as ECG;
          if (ecg != null)
          {
            var channelMgr = DataContext as ChannelManager;
            channelMgr.ActiveChannel.UnassignEcg(ecg);
          }
        }
      }
    }
    #endregion
    /// <summary>
    /// True between an accepted BeginningEdit and CellEditEnding. While it is true,
    /// Ctrl_PreviewMouseMove starts no drag, so a mouse move inside an editing cell does not turn
    /// into a drag.
    /// </summary>
    public bool IsEditing { get; set; }

    private void DataGrid_BeginEdit(object sender, DataGridBeginningEditEventArgs e)
    {
      // Edits are refused while mIsDragging is set, so a drag over the grid cannot open a cell
      // editor.
      e.Cancel = mIsDragging;
      if (!e.Cancel)
        IsEditing = true;
    }

    private void DataGrid_EndEdit(object sender, DataGridCellEditEndingEventArgs e)
    {
      IsEditing = false;
    }

    /// <summary>
    /// Change focus for direct selection of combo box or text
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void DataGrid_CellGotFocus(object sender, RoutedEventArgs e)
    {
      // When a focused cell holds a control, the cell is put in edit mode and the control is
      // focused, so one click is enough to start editing. Cells without a control are left alone.
      if (e.OriginalSource as DataGridCell != null)
      {
        Control control = WpfUtils.GetFirstVisualChild<Control>(e.OriginalSource as DataGridCell);
        if (control != null)
        {
          (sender as DataGrid).BeginEdit(e);
          control.Focus();
        }

      }
    }
  }
}
