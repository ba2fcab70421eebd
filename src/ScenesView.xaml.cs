using ColorPicker.Base;
using Dalie64.DcaApp.Scenes;
using Dalie64.Localization;
using BRATAZO.ColorPicker;
using Briritor.Dalie64.DcaApp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static Dalie64.DcaApp.ETSParameters;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using SysFormDlgResults = System.Windows.Forms.DialogResult;

namespace Dalie64.DcaApp
{
  /// <summary>
  /// Interaction logic for ScenesView.xaml
  /// </summary>
  public partial class ScenesView : UserControl, INotifyPropertyChanged
  {
    #region Private member declarations

    private Point mStartPoint;
    private bool mIsDragging;
    /// <summary>
    /// -1 means no row is being dragged.
    /// </summary>
    private int mDraggedRowIndex = -1;
    private ObservableCollection<FolderItem> mSelectableItems;
    private ObservableCollection<ControllerItem> mSelectableGroups;
    private ObservableCollection<ControllerItem> mSelectableEcgs;
    private Scene mPreviousSelectedScene;

    #endregion  

    #region Constructor

    
    /// <summary>
    /// Constructor
    /// </summary>
    public ScenesView()
    {
      // reset our state
      mPreviousSelectedScene = null;
      // Both lists are created once and never replaced; they are only cleared and refilled. The
      // FolderItems built on load keep referring to these same instances, so the tree follows
      // every change.
      mSelectableGroups = new ObservableCollection<ControllerItem>();
      mSelectableEcgs = new ObservableCollection<ControllerItem>();
      InitializeComponent();
      Loaded += ScenesView_Loaded;
    }

    #endregion

    #region ComboBox Handlers


    private void ScenesView_Loaded(object sender, RoutedEventArgs e)
    {
      if (Parent != null && Parent is ScrollViewer)
      {
        // this is a guess but it adds no additional scrolling so we'll go with it.
        Width  = (Parent as ScrollViewer).ViewportWidth;
        Height = (Parent as ScrollViewer).ViewportHeight;
      }
      // propagate our data context
      if (DataContext == null)
      {
        // Used only when no DataContext was inherited. The rest of the view casts DataContext to
        // ChannelManager.
        DataContext = ((Parent as MainDialog).DataContext as DaliDcaVM).ActiveDevice;
      }
      // insert list if scene
      if (comboKnxScene.Items.Count == 0)
      {
        // Scene numbers run from 1 to 64 inclusive, which gives 64 entries.
        for (int i = 1; i <= 64; i++)
        {
          comboKnxScene.Items.Add(i);
        }
      }

      dgScenes.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(Ctrl_PreviewMouseLeftButtonDown);
      dgScenes.PreviewMouseMove += new MouseEventHandler(Ctrl_PreviewMouseMove);
      dgScenes.DragOver += new DragEventHandler(DataGrid_DragOver);
      dgScenes.Drop += new DragEventHandler(DataGrid_Drop);
      dgScenes.ContextMenuOpening += new ContextMenuEventHandler(DataGrid_ContextMenuOpening);

      treeViewItems.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(Ctrl_PreviewMouseLeftButtonDown);
      treeViewItems.PreviewMouseMove += new MouseEventHandler(Ctrl_PreviewMouseMove);
      treeViewItems.DragEnter += new DragEventHandler(TreeViewItems_DragEnter);
      treeViewItems.Drop += new DragEventHandler(TreeViewItems_Drop);

      Command.RegisterBindings(this);
      mSelectableItems = new ObservableCollection<FolderItem>
      {
        new FolderItem(XmlLangDictionary.Get("TEXT_GROUPS", "Groups"), mSelectableGroups),
        new FolderItem(XmlLangDictionary.Get("TEXT_ECGS", "ECGs"), mSelectableEcgs)
      };
      treeViewItems.ItemsSource = mSelectableItems;
    }

    /// <summary>
    /// The pick lists are kept as the complement of the scene's content: anything added to the
    /// scene leaves its list.
    /// </summary>
    private void OnSceneItemAdded(Scene theScene, SceneItem theItem)
    {
      // and make sure we recreate our list
      if (theItem.Item is Group group)
      {
        mSelectableGroups.Remove(theItem.Item);
        OnPropertyChanged(nameof(SelectableGroups));
      }
      else if (theItem.Item is ECG ecg)
      {
        mSelectableEcgs.Remove(theItem.Item);
        OnPropertyChanged(nameof(SelectableEcgs));
      }
    }

    private void OnSceneItemRemoved(Scene theScene, SceneItem theItem)
    {
      // and make sure we recreate our list
      if (theItem.Item is Group group)
      {
        // A returned item goes back in sorted order, not at the end of the list.
        mSelectableGroups.SortedInsert(theItem.Item);
        OnPropertyChanged(nameof(SelectableGroups));
      }
      else if (theItem.Item is ECG ecg)
      {
        // check for the groups visible light
        if (ecg.GroupIndex >= Group.MAX_GROUP_COUNT && ecg.Type != (int)DevECG.LampType.NotSwitchableEmergency)
        {
          mSelectableEcgs.SortedInsert(theItem.Item);
          OnPropertyChanged(nameof(SelectableEcgs));
        }
      }
    }

    #endregion  

    #region List/Tree Handlers

    private void Scenes_SelectionChanged(object sender, RoutedEventArgs e)
    {
      Scene curScene = (sender as ComboBox).SelectedItem as Scene;

      // first try to unset our events
      if (mPreviousSelectedScene != null)
      {
        mPreviousSelectedScene.OnItemAdded -= OnSceneItemAdded;
        mPreviousSelectedScene.OnItemRemoved -= OnSceneItemRemoved;
      }

      // A null selection leaves the lists with their last contents and the handlers detached.
      if (curScene != null)
      {
        // and build a new list of groups and fxecgs available for this 
        mSelectableGroups.Clear();
        mSelectableEcgs.Clear();

        foreach (var @group in (DataContext as ChannelManager).ActiveChannel.Groups)
        {
          // don't allow addition of items that are already in the list
          if (!curScene.ContainsItem(group))
          {
            mSelectableGroups.Add(group);
          }
        }

        // we have to play a trick on the ECG since they can be both group FX
        // controlled and individually controlled. We only add the ECG if 
        // 1) they have been visited by ets ie they have a type and groupIndex
        // 2) they have a group index of >MAX_GROUP_COUNT ie they are not individually controlled
        // 3) they are not visible lights
        foreach (var ecg in (DataContext as ChannelManager).ActiveChannel.FxECGs)
        {
          // and that they are not already included
          if (ecg.GroupIndex >= Group.MAX_GROUP_COUNT && ecg.Type != (int)DevECG.LampType.NotSwitchableEmergency && !curScene.ContainsItem(ecg))
          {
            mSelectableEcgs.Add(ecg);
          }
        }

        // set our events
        curScene.OnItemAdded   += OnSceneItemAdded;
        curScene.OnItemRemoved += OnSceneItemRemoved;

        // remember our settings
        mPreviousSelectedScene = curScene;
        // Forces the commands' CanExecute checks to run again for the new scene.
        CommandManager.InvalidateRequerySuggested();
      }
    }

    private void TreeViewItems_DragEnter(object sender, DragEventArgs e)
    {
      if (e.Data.GetDataPresent(typeof(SceneItem)))
      {
        e.Effects = DragDropEffects.Move;
      }
      else
      {
        e.Effects = DragDropEffects.None;
      }

      e.Handled = true;
    }

    private void Ctrl_PreviewMouseMove(object sender, MouseEventArgs e)
    {
      // DoDragDrop runs a modal loop that keeps delivering mouse moves, so mIsDragging stops a
      // second drag from starting inside the first. The right button starts a drag too.
      if (mIsDragging == false && 
        (e.LeftButton == MouseButtonState.Pressed ||
        e.RightButton == MouseButtonState.Pressed))
      {
        // Presses on scroll bar parts must keep scrolling the list instead of turning into a drag.
        if (e.OriginalSource is System.Windows.Controls.Primitives.Thumb        ||
            e.OriginalSource is System.Windows.Controls.ScrollViewer            ||
            e.OriginalSource is System.Windows.Controls.Primitives.Track        ||
            e.OriginalSource is System.Windows.Controls.Primitives.RepeatButton)
        {
          // this isn't what we want to move so don't track it.
          return;
        }

        // Both this point and mStartPoint are taken relative to the window (GetPosition(null)), so
        // their difference is the real travel. For example, a press at (100,100) and a move to
        // (100,105) gives a Y travel of 5, which is compared with MinimumVerticalDragDistance.
        Point currentPoint = e.GetPosition(null);

        // only drag when the user drags at least the specified distance
        if ((Math.Abs(currentPoint.X - mStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance) ||
            (Math.Abs(currentPoint.Y - mStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance))
        {
          // obtain the mouse position relative to the sender and not to the screen - not sure why we need this
          Point currentPos = e.GetPosition(sender as IInputElement);

          // make sure we are hitting an item before we start the drag
          HitTestResult hit = VisualTreeHelper.HitTest(sender as Visual, currentPos);
          if (hit != null && hit.VisualHit != null)
          {
            if (sender is TreeView)
            {
              // The tree only drags when the pointer is over an actual TreeViewItem. The drag
              // carries the tree's SelectedItem, not the node under the hit point.
              if (WpfUtils.FindAncestor<TreeViewItem>(hit.VisualHit) != null)
              {
                TreeViewItems_StartDrag(sender as TreeView, e);
                e.Handled = true;
              }
            }
            else if (sender is DataGrid)
            {
              DataGrid_StartDrag(sender as DataGrid, e);
            }
          }
        }
      }
    }


    private void Ctrl_PreviewMouseLeftButtonDown(object _sender, MouseButtonEventArgs _e)
    {
      mStartPoint = _e.GetPosition(null);
    }

    private void TreeViewItems_StartDrag(TreeView theSender, MouseEventArgs e)
    {
      mIsDragging = true;
      try
      {
        // start the drag operation
        var item = theSender.SelectedItem;
        if (item != null)
        {
          // DataObject(item) stores the data under the item's runtime type name, so
          // DataGrid_DragOver and DataGrid_Drop can find a dragged Group or ECG with
          // GetDataPresent(typeof(Group)) or GetDataPresent(typeof(ECG)).
          DataObject dataObject = new System.Windows.DataObject(item);
          if (dataObject != null)
          {
            // A right-button drag offers every effect; a left-button drag offers only Move.
            DragDrop.DoDragDrop(theSender, dataObject, (e.RightButton == MouseButtonState.Pressed) ? DragDropEffects.All : DragDropEffects.Move);
          }
          e.Handled = true;
        }
      }
      finally
      {
        // reset our state
        mIsDragging = false;
      }
    }

    private void TreeViewItems_Drop(object sender, DragEventArgs e)
    {
      // can this happen?
      if (e.Data.GetDataPresent(typeof(SceneItem)))
      {
        // remove our item
        var item = e.Data.GetData(typeof(SceneItem)) as SceneItem;
        (dgScenes.ItemsSource as IList).Remove(item);
      }
    }


    #endregion

    #region DataGrid Handlers

    private void DataGrid_StartDrag(object sender, MouseEventArgs _e)
    {
      mIsDragging = true;
      try
      {
        // reset our index
        mDraggedRowIndex = WpfUtils.GetDataGridRowIndex(dgScenes, new WpfUtils.GetDragDropPosition(_e.GetPosition));
        // The hit row becomes the selection first, so the dragged row is also the selected one. A
        // negative index means no row was hit, and nothing is dragged.
        if (mDraggedRowIndex < 0)
        {
          return;
        }
        dgScenes.SelectedIndex = mDraggedRowIndex;
        SceneItem selItem = dgScenes.Items[mDraggedRowIndex] as SceneItem;
        if (selItem == null)
        {
          return;
        }
        DragDropEffects effects = DragDropEffects.Move;
        // Passing the SceneItem itself lets DoDragDrop wrap it under the SceneItem type, which is
        // the only format TreeViewItems_DragEnter and TreeViewItems_Drop accept.
        DragDropEffects res = DragDrop.DoDragDrop(dgScenes, selItem, effects);
        // None means the drop was refused. Only an accepted drop re-selects the item and marks the
        // move as handled.
        if (res != DragDropEffects.None)
        {
          // code to re-select our dragged item
          dgScenes.SelectedItem = selItem;
          _e.Handled = true;
        }
      }
      finally
      {
        // reset our state
        mIsDragging = false;
      }
    }

    private void DataGrid_DragOver(object sender, DragEventArgs e)
    {
      if (e.Data.GetDataPresent(typeof(Group)) || e.Data.GetDataPresent(typeof(ECG))) 
      {
        e.Effects = DragDropEffects.Move;
      }
      else
      {
        e.Effects = DragDropEffects.None;
      }

      e.Handled = true;
    }

    private void DataGrid_Drop(object sender, DragEventArgs e)
    {
      // handles the drop within our device list.  We will allow the addition of items
      // and towards the end of the list. The DataContext is the source CW and should
      // support multiple items
      int rowIndex = WpfUtils.GetDataGridRowIndex(dgScenes, new WpfUtils.GetDragDropPosition(e.GetPosition));
      // The drop only acts while mIsDragging is set, which happens only inside this view's own
      // StartDrag methods, so items dragged in from another control are ignored. New items are
      // always appended at the end, wherever the drop lands.
      if (mIsDragging)
      {
        // create our item
        var group = e.Data.GetDataPresent(typeof(Group));
        if (group || e.Data.GetDataPresent(typeof(ECG)))
        {
          SceneItem item = new SceneItem();
          // If both formats are present, the Group format wins.
          item.Item = (group) ? e.Data.GetData(typeof(Group)) as ControllerItem : e.Data.GetData(typeof(ECG)) as ControllerItem;

          // add our item
          (dgScenes.ItemsSource as IList).Add(item);

          // see if we have a view because if we do we'll need to scroll
          ScrollViewer viewer = dgScenes.GetFirstVisualChild<ScrollViewer>();
          if (viewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
          {
            viewer.ScrollToEnd();
          }
        }
      }
      e.Handled = true;
    }

    /// <summary>
    /// Assigns our menu state depending upon the selected item
    /// </summary>
    private void DataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
      // this could happen
      int rowIndex = WpfUtils.GetDataGridRowIndex(dgScenes);
      if (rowIndex >= 0)
      {
        var item = dgScenes.SelectedItem;
        var selItem = item as SceneItem;
        if (selItem != null)
        {
          ContextMenu cm = dgScenes.ContextMenu;
          if (cm != null && cm.HasItems == true)
          {
            (cm.Items[2] as MenuItem).IsEnabled = selItem.Item is Group || (selItem.Item as ECG).IsAssigned;
          }
        }
      }
      // Marking the event handled when no row is under the mouse suppresses the menu.
      e.Handled = rowIndex < 0;
    }

    private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      DataGridCell cell = sender as DataGridCell;
      if (cell != null)
      {
        WpfUtils.DataCell1ClickEdit(dgScenes, cell, e);
      }
    }

    /// <summary>
    /// command handler for color button
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdColor_Execute(object sender, ExecutedRoutedEventArgs e)
    {
      // set our new color
      SceneItem selItem;
      FrameworkElement elem = e.OriginalSource as FrameworkElement;
      // The command can come from the grid itself, which gives its selected row, or from an
      // element inside a row, whose DataContext is the row's SceneItem.
      if (elem is DataGrid)
      {
        selItem = (elem as DataGrid).SelectedItem as SceneItem;
      }
      else
      {
        selItem = (e.OriginalSource as FrameworkElement).DataContext as SceneItem;
      }

      if (selItem != null)
      {
        frmColorPicker colorPicker = new frmColorPicker();
        colorPicker.ColorValue = selItem.ColorValue;

        // The color is written back only on OK. The picker is disposed on either result.
        if (colorPicker.ShowDialog(new HwndArg(this)) == SysFormDlgResults.OK)
        {
          selItem.ColorValue = colorPicker.ColorValue;
        }

        // and clean up
        colorPicker.Dispose();
      }
      e.Handled = true;
    }

    /// <summary>
    /// Command handler for enabling the color command
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CmdColor_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      // determine the state of our color button
      SceneItem selItem;
      FrameworkElement elem = e.OriginalSource as FrameworkElement;
      if (elem is DataGrid)
      {
        selItem = (elem as DataGrid).SelectedItem as SceneItem;
      }
      else
      {
        selItem = (e.OriginalSource as FrameworkElement).DataContext as SceneItem;
      }

      // the sceneitem must exist, be a keep value along with a valid color type. This allows background servo, fxservo
      // and color dial operation
      e.CanExecute = selItem != null && selItem.SettingFlag != SettingFlags.KeepColor && selItem.ColorValue.CurrentType != ColorValueType.None && (selItem.ColorValue.CurrentType >= ColorValueType.ColorXY);
      e.Handled = true;
    }

    #endregion

    #region SceneList Menu Commands

    private void SceneExec_Click(object sender, RoutedEventArgs e)
    {
      // execute the scene we have highlighted
      ProgressTask pt = new ProgressTask(DcaAppMain.Instance.ActiveUI.DataContext as IProgressIndicator);
      pt.DoWork += new DoWorkEventHandler(this.ExecuteSceneTest);
      pt.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.TransmitSceneData_Completed);
      pt.RunWorkerAsync(this.DataContext);
      // The toolbar stays disabled until TransmitSceneData_Completed runs. Every worker in this
      // view shares that handler.
      toolBar.IsEnabled = false;
      e.Handled = true;
    }

    private void Download_Click(object sender, RoutedEventArgs e)
    {
      // execute the data transmission
      ExecuteDownload();
      e.Handled = true;
    }

    private void CmdDownload_Execute(object sender, ExecutedRoutedEventArgs e)
    {
      ExecuteDownload();
      e.Handled = true;
    }

    private void ExecuteDownload()
    {
      // perform the actual download
      ProgressTask pt = new ProgressTask(DcaAppMain.Instance.ActiveUI.DataContext as IProgressIndicator);
      pt.DoWork += new DoWorkEventHandler(this.TransmitSceneData);
      pt.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.TransmitSceneData_Completed);
      pt.RunWorkerAsync(this.DataContext);
      toolBar.IsEnabled = false;
    }
    /// <summary>
    /// Download scene data over our dali connection
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void TransmitSceneData(object sender, DoWorkEventArgs e)
    {
      ChannelManager cm = e.Argument as ChannelManager;
      if (cm != null)
      {
        // initialze our success flag
        bool success = false;
        using (DeviceConnection dc = cm.GetConnection(false))
        {
          // send the actual information
          success = cm.ActiveChannel.WriteScenes(dc, sender as IProgressIndicator, true);
        }

        // on success we need to let the device process the new data
        if (success)
        {
          // send the command
          Thread.Sleep(500);
          using (DeviceConnection dc = cm.GetConnection(true))
          {
            // send the command to the dca device
            if (cm.ActiveChannel.SendCommand(new CommandProp() { Cmd = DeviceCommand.SceneSync }, dc))
            {
              // wait for the answer
              if (cm.ActiveChannel.WaitForAnswer(dc, 180, sender as IProgressIndicator, XmlLangDictionary.Get("PROGRESS_PROGSCENE", "Programming scene...{0}")))
              {
                // and disable our programming button
                cm.ActiveChannel.HasDirtyScene = false;
              }
            }
          }
        }
      }
    }

    private void TransmitSceneData_Completed(object sender, RunWorkerCompletedEventArgs e)
    {
      toolBar.IsEnabled = true;
      // e.Error is set only by exceptions that escape the worker. ApplySceneSettings and
      // ExecuteSceneTest catch their own exceptions and report them directly.
      if (e.Error != null)
      {
        DcaAppMain.Instance.ActiveUI.ShowMessageBox(e.Error.Message,
          XmlLangDictionary.Get("MSGBOX_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }

    private void CmdDownload_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      // dirty flag to govern this
      ChannelManager cm = this.DataContext as ChannelManager;
      e.CanExecute = cm.ActiveChannel.HasDirtyScene;
      e.Handled = true;
    }

    private void CmdDeleteItem_Execute(object sender, ExecutedRoutedEventArgs e)
    {
      // make sure we have a selected item
      if (dgScenes.SelectedItem != null)
      {
        (this.DataContext as ChannelManager).ActiveChannel.ActiveScene.Items.Remove(dgScenes.SelectedItem as SceneItem);
      }

      // this handled
      e.Handled = true;
    }

    private void CmdDeleteItem_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = false;
      if (dgScenes.SelectedItem != null)
      {
        // Delete is allowed only when the selected row belongs to the active scene's Items.
        int idx = (this.DataContext as ChannelManager).ActiveChannel.ActiveScene.Items.IndexOf(dgScenes.SelectedItem as SceneItem);
        e.CanExecute = idx >= 0;
      }

      e.Handled = true;
    }

    /// <summary>
    /// Apply settings executed adn prepare for a thread
    /// </summary>
    private void CmdApplySettings_Execute(object sender, ExecutedRoutedEventArgs rev)
    {
      // make sure we have a connection before we handle this command
      if ((this.DataContext as ChannelManager).IsConnectionAvailable)
      {
        // process our command
        ProgressTask pt = new ProgressTask(DcaAppMain.Instance.ActiveUI.DataContext as IProgressIndicator);
        pt.DoWork += ApplySceneSettings;
        pt.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.TransmitSceneData_Completed);
        // The worker gets the DataContext and the selected row as a snapshot, in the order
        // ApplySceneSettings unpacks them.
        pt.RunWorkerAsync(new object[] { this.DataContext, dgScenes.SelectedItem });
        toolBar.IsEnabled = false;
        rev.Handled = true;
      }
    }

    private void CmdApplySettings_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      // ensure something is selected
      e.CanExecute = (this.dgScenes.SelectedItem != null);
      e.Handled = true;
    }

    private void CmdExecuteScene_Execute(object sender, ExecutedRoutedEventArgs e)
    {
      ProgressTask pt = new ProgressTask(DcaAppMain.Instance.ActiveUI.DataContext as IProgressIndicator);
      pt.DoWork += this.ExecuteSceneTest;
      pt.RunWorkerCompleted += this.TransmitSceneData_Completed;
      pt.RunWorkerAsync(this.DataContext);
      toolBar.IsEnabled = false;
      e.Handled = true;
    }

    private void CmdExecuteScene_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      // the active scene decides
      ChannelManager cm = DataContext as ChannelManager;
      e.CanExecute = (cm.ActiveChannel.ActiveScene != null) && cm.ActiveChannel.ActiveScene.CanExecute;
      e.Handled = true;
    }

    #endregion

    #region ProgressTask Worker Tasks

    private void ApplySceneSettings(object sender, DoWorkEventArgs e)
    {
      object[] objArgs = e.Argument as object[];
      ChannelManager cm = objArgs[0] as ChannelManager;
      SceneItem item = objArgs[1] as SceneItem;
      if (cm != null && item != null)
      {
        try
        {
          // and now apply our settings: we'll have a connection at this point as CanExecute verified it.
          using (DeviceConnection dc = cm.GetConnection(true))
          {
            // do the value parameter
            if (item.SettingFlag != SettingFlags.KeepValue)
            {
              int groupID = item.ItemIndex;
              ECG ecg = item.Item as ECG;
              if (ecg != null)
              {
                // For an ECG, the device ECG's index is sent. An ECG without a device ECG gets -1
                // and no value command is sent.
                groupID = (ecg.DeviceEcg == null) ? -1 : ecg.DeviceEcg.Index;
              }
              if (groupID >= 0)
              {
                cm.ActiveChannel.SendCommand(new CommandProp()
                {
                  Cmd = (item.Item is Group) ? DeviceCommand.SetGroupValue : DeviceCommand.SetEcgValue,
                  Param1 = (byte)groupID,
                  Param2 = item.Value
                }, dc);
              }
            }

            // now do our color setting - the keepcolor flag removes the color control from the box
            if ((item.SettingFlag != SettingFlags.KeepColor) && item.IsColorItem && (item.ColorValue.CurrentType != ColorValueType.None) && (item.ColorValue.CurrentType >= ColorValueType.ColorXY))
            {
              cm.ActiveChannel.SendCommand(new CommandExtProp()
              {
                CmdFunc = item.ColorValue.CurrentType.ToDeviceExtCommand(),
                Target = (item.Item is Group) ? TargetMode.Group : TargetMode.Ecg,
                ColorVal = item.ColorValue.ColorToProperty(),
                Index = (byte)item.ItemIndex,
                MembersHi = 0,
              }, dc);
            }
          }
        }
        catch (Exception ex)
        {
          if (sender is IProgressIndicator)
          {
            (sender as IProgressIndicator).ShowMessageBox(ex.Message,
              XmlLangDictionary.Get("MSGBOX_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
          }
        }
      }
    }


    private void ExecuteSceneTest(object worker, DoWorkEventArgs param)
    {
      ChannelManager cm = param.Argument as ChannelManager;
      if (cm != null)
      {
        try
        {
          // let the device run the active scene
          using (DeviceConnection dc = cm.GetConnection(true))
          {
            cm.ActiveChannel.SendCommand(new CommandProp()
            {
              Cmd = DeviceCommand.TestScene,
              Param1 = (byte)cm.ActiveChannel.ActiveScene.Index,
              Param2 = 0,
            }, dc);
          }
        }
        catch (Exception ex)
        {
          if (worker is IProgressIndicator)
          {
            (worker as IProgressIndicator).ShowMessageBox(ex.Message,
              XmlLangDictionary.Get("MSGBOX_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
          }
        }
      }
    }

    #endregion

    private void Description_KeyUp(object sender, KeyEventArgs e)
    {
      // Return commits the text at once, without waiting for focus to leave the box.
      if (e.Key == Key.Return)
      {
        (sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
        e.Handled = true;
      }
    }

    private void Description_LostFocus(object sender, RoutedEventArgs e)
    {
      (sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
      e.Handled = true;
    }


    /// <summary>
    /// handles GotFocus so we can do nothing as textbox with a button container makes the text
    /// unselectable
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ColorValue_GotFocus(object sender, EventArgs e)
    {
      TextBox textBox = sender as TextBox;
      if (textBox != null)
      {
        // set to false so our GotFocus event doesn't fire so that we can select the text properly
        textBox.Focusable = false;
      }
    }

    /// <summary>
    /// combo box loaded event to assign our events and disable updates
    /// </summary>
    private void CBValue_Loaded(object sender, RoutedEventArgs e)
    {
      var cbCombo = sender as ComboBox;
      if (cbCombo != null)
      {
        // Remove before add so a ComboBox that loads again still holds exactly one handler of
        // each. Delegates built from the same target and method compare equal, so the removal
        // matches.
        cbCombo.DropDownOpened -= new EventHandler(OnDropDownOpened);
        cbCombo.DropDownClosed -= new EventHandler(OnDropDownClosed);
        cbCombo.DropDownOpened += new EventHandler(OnDropDownOpened);
        cbCombo.DropDownClosed += new EventHandler(OnDropDownClosed);
      }
    }

    private void OnDropDownOpened(object sender, EventArgs e)
    {
      // disable our parent events to allow proper operation of the combobox
      if (sender is ComboBox && (sender as ComboBox).IsDropDownOpen == true)
      {
        // While the drop-down is open, the grid's drag handlers are detached so clicks in the list
        // cannot start a row drag. OnDropDownClosed attaches them again.
        dgScenes.PreviewMouseLeftButtonDown -= Ctrl_PreviewMouseLeftButtonDown;
        dgScenes.PreviewMouseMove -= Ctrl_PreviewMouseMove;
      }
    }

    private void OnDropDownClosed(object sender, EventArgs e)
    {
      // restore our parent events once the combobox is closed
      if (sender is ComboBox && (sender as ComboBox).IsDropDownOpen == false)
      {
        dgScenes.PreviewMouseLeftButtonDown += Ctrl_PreviewMouseLeftButtonDown;
        dgScenes.PreviewMouseMove += Ctrl_PreviewMouseMove;
      }
    }

    #region Public member declarations

    public static readonly Command CmdColor = Command.Create(nameof(CmdColor), ModifierKeys.None, Key.None);
    public static readonly Command CmdApplySettings = Command.Create(nameof(CmdApplySettings), ModifierKeys.None, Key.None);
    public static readonly Command CmdDeleteItem = Command.Create(nameof(CmdDeleteItem), ModifierKeys.None, Key.None);
    public static readonly Command CmdDownload = Command.Create(nameof(CmdDownload), ModifierKeys.None, Key.None);
    public static readonly Command CmdExecuteScene = Command.Create(nameof(CmdExecuteScene), ModifierKeys.None, Key.None);

    #endregion

    /// <summary>
    /// Rebuilds the pick lists for the active scene outside of a selection change.
    /// mPreviousSelectedScene is left unchanged.
    /// </summary>
    public void RebuildEcgTree()
    {
      // and rebuild our out off scene ecg collection
      ChannelManager cm = (this.DataContext as ChannelManager);
      if (cm != null && cm.ActiveChannel != null && cm.ActiveChannel.ActiveScene != null)
      {
        // and build a new list of groups and fxecgs available for this 
        Scene scene = cm.ActiveChannel.ActiveScene;

        // unset first so we don't process the change events
        scene.OnItemAdded -= OnSceneItemAdded;
        scene.OnItemRemoved -= OnSceneItemRemoved;
        mSelectableGroups.Clear();
        mSelectableEcgs.Clear();

        foreach (var group in cm.ActiveChannel.Groups)
        {
          // don't allow addition of items that are already in the list
          if (!scene.ContainsItem(group))
          {
            mSelectableGroups.Add(group);
          }
        }

        // we have to play a trick on the ECG since they can be both group FX
        // controlled and individually controlled. We only add the ECG if 
        // 1) they have been visited by ets ie they have a type and groupIndex
        // 2) they have a group index of >MAX_GROUP_COUNT ie they are not individually controlled
        // 3) they are not visible lights
        foreach (var ecg in cm.ActiveChannel.FxECGs)
        {
          // and that they are not already included
          if ((ecg.GroupIndex >= Group.GROUP_SINGLE) && 
            (ecg.Type != (int)DevECG.LampType.NotSwitchableEmergency) && 
            !scene.ContainsItem(ecg))
          {
            mSelectableEcgs.Add(ecg);
          }
        }

        // set our events
        scene.OnItemAdded += OnSceneItemAdded;
        scene.OnItemRemoved += OnSceneItemRemoved;
      }
    }


    #region INotifyPropertyChanged Members

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string thePropertyName = null)
    {
      // The local copy keeps a handler removed between the null check and the call from causing a
      // null dereference.
      var evt = PropertyChanged;
      if (evt != null)
      {
        PropertyChangedEventArgs args = new PropertyChangedEventArgs(thePropertyName);
        evt(this, args);
      }
    }

    #endregion

    #region Public accessors

    /// <summary>
    /// These return the live ObservableCollections, so bound views get their change notifications.
    /// </summary>
    public IEnumerable SelectableGroups { get { return mSelectableGroups; } }

    public IEnumerable SelectableEcgs { get { return mSelectableEcgs; } }

    #endregion
  }
}
