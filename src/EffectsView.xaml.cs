/*
 * Code-behind for a WPF view that edits the steps of the active channel's current effect in a data
 * grid. A tree of that channel's groups and ECGs serves as a drag source. Shared preview mouse
 * handlers record where the button went down and start a drag once the pointer moves far enough.
 * Because DoDragDrop blocks, the drop handlers run while mIsDragging and mDraggedRowIndex are
 * still set. Dropping a tree item on the grid adds a step, dragging a row inside the grid reorders
 * it, and dropping a row on the tree removes it. Routed commands edit color, delete, apply and
 * reorder steps, while background ProgressTask workers send effect data and commands to the device
 * with the toolbar disabled until the completion handler runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Windows.Input;
using Dalie64.Localization;
using Dalie64.DcaApp.Effects;
using Dalie64.DcaApp.Scenes;
using Briritor.Dalie64.DcaApp;


namespace Dalie64.DcaApp
{
	/// <summary>
	/// Interaction logic for EffectsView.xaml
	/// </summary>
	public partial class EffectsView : UserControl
	{
        /// <summary>
        /// Window-relative position of the last left-button press, compared against the system
        /// minimum drag distances in Ctrl_PreviewMouseMove.
        /// </summary>
        private Point mStartPoint;
        /// <summary>
        /// True only while a DoDragDrop started by this view is running. DataGrid_Drop therefore
        /// accepts only drags that began here, and the move handler starts no second drag
        /// meanwhile.
        /// </summary>
        private bool mIsDragging = false;
        /// <summary>
        /// Index of the grid row being dragged, or -1 otherwise, including during tree drags;
        /// DataGrid_Drop uses it to tell a reorder apart from a new item.
        /// </summary>
        private int mDraggedRowIndex = -1;

		public EffectsView()
		{
			this.InitializeComponent();
			// Setup waits for Loaded because it needs Parent and an inherited DataContext.
			this.Loaded += (EffectsView_Loaded);
		}

        void EffectsView_Loaded(object sender, RoutedEventArgs e)
        {
			// Inside a ScrollViewer the view sizes itself to the visible viewport.
			if (this.Parent != null && this.Parent is ScrollViewer)
			{
				this.Width=(this.Parent as ScrollViewer).ViewportWidth;
				this.Height=(this.Parent as ScrollViewer).ViewportHeight;
			}
			// Without an inherited context, the parent dialog's view model supplies ActiveDevice;
			// the rest of this class casts DataContext to ChannelManager.
			if (this.DataContext == null)
			{
				this.DataContext = ((this.Parent as MainDialog).DataContext as DaliDcaVM).ActiveDevice;
			}
			// Both controls share the same preview handlers, and the sender tells them apart.
			dgEffectSteps.PreviewMouseLeftButtonDown += Ctrl_PreviewMouseLeftButtonDown;
			dgEffectSteps.PreviewMouseMove += Ctrl_PreviewMouseMove;
			dgEffectSteps.DragOver += new DragEventHandler(DataGrid_DragOver);
			dgEffectSteps.Drop += new DragEventHandler(DataGrid_Drop);
			dgEffectSteps.ContextMenuOpening += new ContextMenuEventHandler(DataGrid_ContextMenuOpening);

			treeViewItems.PreviewMouseLeftButtonDown += Ctrl_PreviewMouseLeftButtonDown;
			treeViewItems.PreviewMouseMove += Ctrl_PreviewMouseMove;
			treeViewItems.DragEnter += new DragEventHandler(TreeViewItems_DragEnter);
			treeViewItems.Drop += new DragEventHandler(TreeViewItems_Drop);

			Command.RegisterBindings(this);

			// The tree gets two root folders, groups and ECGs of the active channel, with
			// localized labels and English fallbacks.
			mSelectableItems = new ObservableCollectionEx<FolderItem>
			{
				new FolderItem(XmlLangDictionary.Get("TEXT_GROUPS", "Groups"), (this.DataContext as ChannelManager).ActiveChannel.Groups),
				new FolderItem(XmlLangDictionary.Get("TEXT_ECGS", "ECGs"), (this.DataContext as ChannelManager).ActiveChannel.FxECGs)
			};

			treeViewItems.ItemsSource = mSelectableItems;
		}

		private void Effects_SelectionChanged(object sender, RoutedEventArgs e)
		{
			// Command enabled states are re-evaluated only when an Effect becomes selected.
			if ((sender as ComboBox).SelectedItem is Effect)
			{
				CommandManager.InvalidateRequerySuggested();
			}
		}

		void TreeViewItems_DragEnter(object sender, DragEventArgs e)
		{
			// Only EffectSteps dragged out of the grid may land on the tree, where dropping them
			// deletes them.
			if (e.Data.GetDataPresent(typeof(EffectStep)))
			{
				e.Effects = DragDropEffects.Move;
			}
			else
			{
				e.Effects = DragDropEffects.None;
			}
			e.Handled = true;
		}
		private void Ctrl_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (mIsDragging == false)
			{
				if (e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed)
				{
					// Presses on scroll bar parts must not start a drag, so scrolling the grid
					// never moves rows.
					if (e.OriginalSource is System.Windows.Controls.Primitives.Thumb || e.OriginalSource is ScrollViewer || e.OriginalSource is System.Windows.Controls.Primitives.Track || e.OriginalSource is System.Windows.Controls.Primitives.RepeatButton)
					{
						return;
					}
					Point currentPosition = e.GetPosition(null);
					// The drag starts once either axis exceeds its system minimum; for example,
					// with a minimum of 4, moving 3 horizontally and 5 vertically starts it
					// because of Y.
					if (Math.Abs(currentPosition.X - mStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
						Math.Abs(currentPosition.Y - mStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
					{
						Point position = e.GetPosition(sender as IInputElement);
						// The hit test requires the pointer to be over a tree item or grid row, so
						// empty space or headers start nothing.
						HitTestResult result = VisualTreeHelper.HitTest(sender as Visual, position);
						if (result != null && result.VisualHit != null)
						{
							if (sender is TreeView)
							{
								if (WpfUtils.FindAncestor<System.Windows.Controls.TreeViewItem>(result.VisualHit) != null)
								{
									// The tree drags its SelectedItem, not necessarily the item
									// under the pointer.
									TreeViewItems_StartDrag(sender as TreeView, e);

									e.Handled = true;
									return;
								}
							}
							else if (sender is DataGrid)
							{
								DataGridRow theRow = WpfUtils.FindAncestor<DataGridRow>(result.VisualHit);
								if (theRow != null)
								{
									DataGrid_StartDrag(theRow, e);
									e.Handled = true;
								}
							}
						}
					}
				}
			}
		}

		private void Ctrl_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Measured relative to the window, the same frame the move handler uses.
			mStartPoint = e.GetPosition(null);
		}

		private void TreeViewItems_StartDrag(TreeView theSender, MouseEventArgs e)
		{
			// Set before the blocking DoDragDrop so the grid's Drop sees it, and cleared in
			// finally so an exception cannot leave it set.
			mIsDragging = true;
			try
			{
				object treeData = theSender.SelectedItem;
				if (treeData != null)
				{
					// Wrapping the Group or ECG under its own type lets
					// GetDataPresent(typeof(Group)) or typeof(ECG) match in DataGrid_Drop.
					// Dragging with the right button also allows Scroll and Copy.
					DataObject data = new DataObject(treeData);
					if (data != null)
					{
						DragDrop.DoDragDrop(theSender, data, e.RightButton == MouseButtonState.Pressed ? DragDropEffects.Scroll | DragDropEffects.Copy | DragDropEffects.Move : DragDropEffects.Move);
					}
					e.Handled = true;
				}
			}
			finally
			{
				mIsDragging = false;
			}
		}

	    private void TreeViewItems_Drop(object sender, DragEventArgs e)
		{
			// Removes the dropped step from the grid's source list; this is how a step is deleted
			// by dragging it onto the tree.
			if (e.Data.GetDataPresent(typeof(EffectStep)))
			{
				EffectStep step = e.Data.GetData(typeof(EffectStep)) as EffectStep;

				(dgEffectSteps.ItemsSource as IList).Remove(step);
			}
		}

		private void DataGrid_StartDrag(DataGridRow theRow, MouseEventArgs e)
		{
			try
			{
				// The index comes from the grid's Items but is later used on the ItemsSource list,
				// so view order and source order must match.
				mDraggedRowIndex = dgEffectSteps.Items.IndexOf(theRow.Item);
				if (mDraggedRowIndex < 0)
				{
					return;
				}

				mIsDragging = true;

				dgEffectSteps.SelectedIndex = mDraggedRowIndex;
				EffectStep theStep = dgEffectSteps.Items[mDraggedRowIndex] as EffectStep;
				if (theStep == null)
				{
					return;
				}

				DragDropEffects dragdropeffects = DragDropEffects.Move;
				// DoDragDrop blocks until a drop or cancel, and DataGrid_Drop runs inside this
				// call while mDraggedRowIndex is set. A result other than None means some target
				// accepted the step, which is then reselected.
				if (DragDrop.DoDragDrop(dgEffectSteps, theStep, dragdropeffects) != DragDropEffects.None)
				{
					// this will happen once the step was dropped somewhere
					dgEffectSteps.SelectedItem = theStep;
					e.Handled = true;
				}
			}
			finally
			{
				// Reset in finally so the next drag starts from a clean state.
				mIsDragging = false;
				mDraggedRowIndex = -1;
			}
		}

		private void DataGrid_DragOver(object sender, DragEventArgs e)
		{
			// The grid accepts groups and ECGs from the tree and steps from its own rows.
			if (e.Data.GetDataPresent(typeof(Group))
				|| e.Data.GetDataPresent(typeof(EffectStep))
				|| e.Data.GetDataPresent(typeof(ECG)))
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
			// Row index under the drop point; a negative value means no row and is treated below
			// as "append".
			int ix = WpfUtils.GetDataGridRowIndex(
				dgEffectSteps,
				new WpfUtils.GetDragDropPosition(e.GetPosition));

			// Drops that did not start from this view's own DoDragDrop are ignored.
			if (mIsDragging)
			{
				bool isGroupDrop = e.Data.GetDataPresent(typeof(Group));
				if (isGroupDrop || e.Data.GetDataPresent(typeof(ECG)))
				{
					// A dropped group or ECG becomes the Item of a new step, which is always
					// appended, not inserted at ix.
					EffectStep step = new EffectStep();
					step.Item = isGroupDrop ? e.Data.GetData(typeof(Group)) as ControllerItem : e.Data.GetData(typeof(ECG)) as ControllerItem;
					(dgEffectSteps.ItemsSource as IList).Add(step);

					// Scrolls to the end only when a vertical scroll bar is shown, so the new step
					// comes into view.
					ScrollViewer scrollViewer = WpfUtils.GetFirstVisualChild<ScrollViewer>(dgEffectSteps);
					if (scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
					{
						scrollViewer.ScrollToEnd();
					}
				}
				else if (mDraggedRowIndex >= 0)
				{
					// Dropping a row onto itself changes nothing.
					if (ix == mDraggedRowIndex)
					{
						return;
					}

					// Example with rows A..E (0..4): dragging B onto E appends it, giving A C D E
					// B. Dragging B onto D removes B first, then inserts it at 3, giving A C D B
					// E.
					bool toEnd = ix < 0 || ix == dgEffectSteps.Items.Count - 1;

					IList list = dgEffectSteps.ItemsSource as IList;
					object dragItem = list[mDraggedRowIndex];

					// ix was computed before this removal, so rows after the dragged one shift
					// down by one.
					list.RemoveAt(mDraggedRowIndex);
					if (toEnd)
					{
						list.Add(dragItem);
					}
					else
					{
						list.Insert(ix, dragItem);
					}
				}
			}

			e.Handled = true;
		}

		private void DataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			
			// Setting Handled to true when ix < 0 stops the menu from opening outside any row.
			int ix = WpfUtils.GetDataGridRowIndex(dgEffectSteps);
			if (ix >= 0)
			{
				EffectStep step = dgEffectSteps.SelectedItem as EffectStep;
				if (step != null)
				{
					ContextMenu menu = dgEffectSteps.ContextMenu;
					if (menu != null)
					{
						// The third menu item is enabled for a group target always and for an ECG
						// target only when it is assigned.
						if (menu.HasItems)
						{
							(menu.Items[2] as MenuItem).IsEnabled = !((step.Item as Group) == null && (step.Item as ECG).IsAssigned == false);
						}
					}
				}
			}

			e.Handled = ix < 0;
		}

		private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			DataGridCell cell = sender as DataGridCell;
			if (cell != null)
			{
				// The helper lets a single click put the cell into edit mode.
				WpfUtils.DataCell1ClickEdit(dgEffectSteps, cell, e);
			}
		}


		/// <summary>
		/// Routed command that opens the color picker for one step.
		/// </summary>
		public static readonly Command CmdColor =
			Command.Create("CmdColor", ModifierKeys.None, Key.None);

		private void CmdColor_Execute(Object sender, ExecutedRoutedEventArgs e)
		{
			EffectStep step;
			// When the command targets the grid, the step is its selected item; otherwise it is
			// the DataContext of the row element that raised it. The move and color handlers below
			// repeat this lookup.
			FrameworkElement theElement = e.OriginalSource as FrameworkElement;
			if (theElement is DataGrid)
			{
				step = (theElement as DataGrid).SelectedItem as EffectStep;
			}
			else
			{
				step = (e.OriginalSource as FrameworkElement).DataContext as EffectStep;
			}

			if (step != null)
			{
				BRATAZO.ColorPicker.frmColorPicker dlg = new BRATAZO.ColorPicker.frmColorPicker();
				// The picker starts from the step's current color, and its result is written back
				// only on OK, so Cancel leaves the step unchanged.
				dlg.ColorValue = step.ColorValue;

				if (dlg.ShowDialog(new HwndArg(this)) == System.Windows.Forms.DialogResult.OK)
				{
					step.ColorValue = dlg.ColorValue;
				}

				// The WinForms form is disposed explicitly because closing a modal form does not
				// dispose it.
				dlg.Dispose();
			}

			e.Handled = true;
		}

		private void CmdColor_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
		{
			EffectStep step;
			FrameworkElement theElement = e.OriginalSource as FrameworkElement;
			if (theElement is DataGrid)
			{
				step = (theElement as DataGrid).SelectedItem as EffectStep;
			}
			else
			{
				step = (e.OriginalSource as FrameworkElement).DataContext as EffectStep;
			}

			// Enabled when the step does not keep its color and its color type is not None and is
			// at least ColorXY, the same test ApplyEffectSettings applies before sending color.
			e.CanExecute = step != null && step.SettingFlag != SettingFlags.KeepColor && step.ColorValue.CurrentType!=ColorPicker.Base.ColorValueType.None && step.ColorValue.CurrentType>=ColorPicker.Base.ColorValueType.ColorXY;

			e.Handled = true;
		}

		private void EffectExec_Click(object sender, RoutedEventArgs e)
		{
			// Start and Stop share the SendEfxCmd worker; the boolean in the argument array
			// selects start (true) or stop (false).
			ProgressTask task=new ProgressTask(DcaAppMain.Instance.ActiveUI.DataContext as IProgressIndicator);
			task.DoWork += SendEfxCmd;
			task.RunWorkerCompleted += TransmitEfxData_Completed;
			task.RunWorkerAsync(new object[] { this.DataContext, true });

			toolBar.IsEnabled = false;
			e.Handled = true;
		}

		private void EffectStop_Click(object sender, RoutedEventArgs e)
		{
			ProgressTask task=new ProgressTask(DcaAppMain.Instance.ActiveUI.DataContext as IProgressIndicator);
			task.DoWork += SendEfxCmd;
			task.RunWorkerCompleted += TransmitEfxData_Completed;
			task.RunWorkerAsync(new object[] { this.DataContext, false });

			toolBar.IsEnabled = false;
			e.Handled = true;
		}

		private void Download_Click(object sender, RoutedEventArgs e)
		{
			ExecuteDownload();

			e.Handled = true;
		}

		private void ExecuteDownload()
		{
			ProgressTask task=new ProgressTask(DcaAppMain.Instance.ActiveUI.DataContext as IProgressIndicator);
			task.DoWork += TransmitEfxData;
			task.RunWorkerCompleted += TransmitEfxData_Completed;
			// The download worker gets the ChannelManager itself, not an array.
			task.RunWorkerAsync(this.DataContext);

			toolBar.IsEnabled = false;
		}

		private void TransmitEfxData(Object sender, DoWorkEventArgs e)
		{
			// Runs on the worker thread.
			ChannelManager manager = e.Argument as ChannelManager;

			if (manager != null)
			{
				bool success=false;
				// Phase one writes the effects over one connection. Phase two, after a pause,
				// opens another connection, sends UpdateEffectTable and waits for an answer.
				// HasDirtyEffect is cleared only when the send and the wait both succeed, and
				// exceptions reach the completion handler through e.Error.
				using (DeviceConnection conn = manager.GetConnection(false))
				{
					success = manager.ActiveChannel.WriteEffects(conn, sender as IProgressIndicator, true);
				}

				if (success)
				{
					System.Threading.Thread.Sleep(500);// applying sent data on the Dali device takes some time after last packet
					using (DeviceConnection conn = manager.GetConnection(true))
					{
						ETSParameters.CommandProp cmd = new ETSParameters.CommandProp
						{
							Cmd = ETSParameters.DeviceCommand.UpdateEffectTable,
							Param1 = 0,
							Param2 = 0,
						};
						if (manager.ActiveChannel.SendCommand(cmd, conn) && 
							manager.ActiveChannel.WaitForAnswer(conn, 180, sender as IProgressIndicator, XmlLangDictionary.Get("PROGRESS_PROGEFFECT", "Programming effect...{0}")))
						{
							manager.ActiveChannel.HasDirtyEffect = false;
						}
					}
				}
			}
		}

		/// <summary>
		/// Completion handler for every worker in this view. It re-enables the toolbar and reports
		/// uncaught exceptions, which here come only from TransmitEfxData because the other workers
		/// catch their own.
		/// </summary>
		private void TransmitEfxData_Completed(Object sender, RunWorkerCompletedEventArgs e)
		{
			toolBar.IsEnabled = true;
			if (e.Error != null)
			{
				DcaAppMain.Instance.ActiveUI.ShowMessageBox(e.Error.Message,
					XmlLangDictionary.Get("MSGBOX_CAPTION_ERROR", "Error"), MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		public static readonly Command CmdDeleteItem =
			Command.Create("CmdDeleteItem", ModifierKeys.None, Key.None);

		/// <summary>
		/// Removes the step from the active effect's Steps collection, the model itself.
		/// </summary>
		private void CmdDeleteItem_Execute(Object sender, ExecutedRoutedEventArgs e)
		{
			if (dgEffectSteps.SelectedItem != null)
			{
				(this.DataContext as ChannelManager).ActiveChannel.ActiveEffect.Steps.
					Remove(dgEffectSteps.SelectedItem as EffectStep);
			}

			e.Handled = true;
		}
		private void CmdDeleteItem_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = false;

			// Enabled only if the selected step belongs to the active effect's Steps; otherwise
			// IndexOf returns -1.
			if (dgEffectSteps.SelectedItem != null)
			{
				int ix = (this.DataContext as ChannelManager).ActiveChannel.ActiveEffect.Steps.
					IndexOf(dgEffectSteps.SelectedItem as EffectStep);

				e.CanExecute = ix >= 0;
			}

			e.Handled = true;
		}

		public static readonly Command CmdApplySettings =
			Command.Create("CmdApplySettings", ModifierKeys.None, Key.None);

		private void CmdApplySettings_Execute(Object sender, ExecutedRoutedEventArgs rev)
		{
			// Without a connection nothing runs and the event is left unhandled.
			if ((this.DataContext as ChannelManager).IsConnectionAvailable)
			{
				ProgressTask task = new ProgressTask(DcaAppMain.Instance.ActiveUI.DataContext as IProgressIndicator);
				task.DoWork += ApplyEffectSettings;
				task.RunWorkerCompleted += TransmitEfxData_Completed;
				// The worker receives the manager and the currently selected step.
				task.RunWorkerAsync(new Object[] { this.DataContext, dgEffectSteps.SelectedItem });

				toolBar.IsEnabled = false;

				rev.Handled = true;
			}
		}
		private void CmdApplySettings_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = (dgEffectSteps.SelectedItem != null);

			e.Handled = true;
		}

		public static readonly Command CmdMoveUp =
			Command.Create("CmdMoveUp", ModifierKeys.None, Key.None);

		private void CmdMoveUp_Execute(Object sender, ExecutedRoutedEventArgs e)
		{
			EffectStep step;
			FrameworkElement theElement = e.OriginalSource as FrameworkElement;
			if (theElement is DataGrid)
			{
				step = (theElement as DataGrid).SelectedItem as EffectStep;
			}
			else
			{
				step = (e.OriginalSource as FrameworkElement).DataContext as EffectStep;
			}

			if (step != null)
			{
				int ix = dgEffectSteps.Items.IndexOf(step);
				// ix < 1 covers both the first row and a step not found in the grid.
				if (ix < 1)
				{
					return;
				}

				IList list = dgEffectSteps.ItemsSource as IList;

				// For example, a step at 2 is removed and reinserted at 1, then selection follows
				// it so repeated commands keep moving the same step.
				list.RemoveAt(ix);
				list.Insert(ix - 1, step);

				dgEffectSteps.SelectedIndex = ix - 1;
			}

			e.Handled = true;
		}
		private void CmdMoveUp_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
		{
			EffectStep step;
			FrameworkElement theElement = e.OriginalSource as FrameworkElement;
			if (theElement is DataGrid)
			{
				step = (theElement as DataGrid).SelectedItem as EffectStep;
			}
			else
			{
				step = (e.OriginalSource as FrameworkElement).DataContext as EffectStep;
			}

			// Mirrors the guard in CmdMoveUp_Execute.
			e.CanExecute = step != null && !(dgEffectSteps.Items.IndexOf(step) < 1);

			e.Handled = true;
		}

		public static readonly Command CmdMoveDown =
			Command.Create("CmdMoveDown", ModifierKeys.None, Key.None);

		private void CmdMoveDown_Execute(Object sender, ExecutedRoutedEventArgs e)
		{
			EffectStep step;
			FrameworkElement theElement = e.OriginalSource as FrameworkElement;
			if (theElement is DataGrid)
			{
				step = (theElement as DataGrid).SelectedItem as EffectStep;
			}
			else
			{
				step = (e.OriginalSource as FrameworkElement).DataContext as EffectStep;
			}

			if (step != null)
			{
				int ix = dgEffectSteps.Items.IndexOf(step);
				// The last row cannot move further down.
				if (ix >= dgEffectSteps.Items.Count - 1)
				{
					return;
				}

				IList list = dgEffectSteps.ItemsSource as IList;

				list.RemoveAt(ix);
				list.Insert(ix + 1, step);

				dgEffectSteps.SelectedIndex = ix + 1;
			}

			e.Handled = true;
		}
		private void CmdMoveDown_CanExecute(Object sender, CanExecuteRoutedEventArgs e)
		{
			EffectStep step;
			FrameworkElement theElement = e.OriginalSource as FrameworkElement;
			if (theElement is DataGrid)
			{
				step = (theElement as DataGrid).SelectedItem as EffectStep;
			}
			else
			{
				step = (e.OriginalSource as FrameworkElement).DataContext as EffectStep;
			}

			// For example, with 4 rows the command is enabled for indexes 0 to 2 only.
			int ix = step == null ? -1 : dgEffectSteps.Items.IndexOf(step);
			e.CanExecute = ix >= 0 && ix < dgEffectSteps.Items.Count - 1;
			e.Handled = true;
		}

		/// <summary>
		/// Sends up to two commands for one step: a level value unless SettingFlag is KeepValue,
		/// then a color if the step qualifies.
		/// </summary>
		private void ApplyEffectSettings(Object sender, DoWorkEventArgs e)
		{
			Object[] args=e.Argument as Object[];
			ChannelManager manager = args[0] as ChannelManager;
			EffectStep step=args[1] as EffectStep;

			if (manager != null && step != null)
			{
				try
				{
					using (DeviceConnection conn = manager.GetConnection(true))
					{
						if (step.SettingFlag != SettingFlags.KeepValue)
						{
							// Groups use ItemIndex, while an ECG uses its device-side index, or -1
							// when it has none, which skips the value command.
							int index = step.ItemIndex;
							ECG ecg = step.Item as ECG;
							if (ecg != null) index = ecg.DeviceEcg == null ? -1 : ecg.DeviceEcg.Index;

							if (index >= 0)
							{
								// The command type follows the item type, and the index and value
								// become Param1 and Param2.
								ETSParameters.CommandProp cmd = new ETSParameters.CommandProp
								{
									Cmd = step.Item as Group != null ? ETSParameters.DeviceCommand.SetGroupValue : ETSParameters.DeviceCommand.SetEcgValue,
									Param1 = (byte)index,
									Param2 = step.Value
								};
								manager.ActiveChannel.SendCommand(cmd, conn);
							}
						}

						// Besides the checks in CmdColor_CanExecute, the step must also be a color
						// item. The color command addresses step.ItemIndex with the target mode
						// chosen by item type.
						if (step.SettingFlag != SettingFlags.KeepColor && step.IsColorItem && step.ColorValue.CurrentType != ColorPicker.Base.ColorValueType.None && step.ColorValue.CurrentType >= ColorPicker.Base.ColorValueType.ColorXY)
						{
							ETSParameters.CommandExtProp cmd = new ETSParameters.CommandExtProp
							{
								CmdFunc = step.ColorValue.CurrentType.ToDeviceExtCommand(),
								Target = step.Item as Group != null ? ETSParameters.TargetMode.Group : ETSParameters.TargetMode.Ecg,
								ColorVal = step.ColorValue.ColorToProperty(),
								Index = (byte)step.ItemIndex,
								MembersHi = 0
							};
							manager.ActiveChannel.SendCommand(cmd, conn);
						}
					}
				}
				catch (Exception ex)
				{
					// Errors are reported through the worker when it is an IProgressIndicator, so
					// the completion handler sees no error.
					if (sender is IProgressIndicator)
					{
						(sender as IProgressIndicator).ShowMessageBox(ex.Message,
							XmlLangDictionary.Get("MSGBOX_CAPTION_ERROR", "Error"),
							System.Windows.MessageBoxButton.OK,
							System.Windows.MessageBoxImage.Error);
					}
				}
			}
		}

		private void SendEfxCmd(Object worker, DoWorkEventArgs param)
		{
			// The argument is [ChannelManager, bool]; Param2 is 1 to start and 0 to stop the
			// active effect, whose index is narrowed to a byte.
			Object[] args = (Object[])param.Argument;
			ChannelManager manager = args[0] as ChannelManager;
			bool start=(bool)args[1];

			if (manager != null)
			{
				try
				{
					using (DeviceConnection conn = manager.GetConnection(true))
					{
						ETSParameters.CommandProp cmd = new ETSParameters.CommandProp
						{
							Cmd = ETSParameters.DeviceCommand.StartStopEffect,
							Param1 = (byte)manager.ActiveChannel.ActiveEffect.Index,
							Param2 = (byte)(start?0x01:0x00),
						};
						manager.ActiveChannel.SendCommand(cmd, conn);
					}
				}
				catch (Exception ex)
				{
					if (worker is IProgressIndicator)
					{
						(worker as IProgressIndicator).ShowMessageBox(ex.Message,
							XmlLangDictionary.Get("MSGBOX_CAPTION_ERROR", "Error"),
							MessageBoxButton.OK,
							MessageBoxImage.Error);
					}
				}
			}
		}

		private void Description_KeyUp(object sender, KeyEventArgs e)
		{
			// Enter pushes the description into its binding source immediately.
			if (e.Key == Key.Return)
			{
				(sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
				e.Handled = true;
			}
		}

		/// <summary>
		/// Losing focus also commits the text to the source.
		/// </summary>
		private void Description_LostFocus(object sender, RoutedEventArgs e)
		{
			(sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
			e.Handled = true;
		}

		private void CBValue_Loaded(object sender, RoutedEventArgs e)
		{
			ComboBox theCombo = sender as ComboBox;
			if (theCombo != null)
			{
				// Hooked up as each value combo box loads.
				theCombo.DropDownOpened += OnDropDownOpened;
				theCombo.DropDownClosed += OnDropDownClosed;
			}
		}

		private void OnDropDownOpened(object sender, EventArgs e)
		{
			// While a dropdown is open, the grid's drag handlers are detached so clicks and moves
			// in the list do not start a row drag. Each open removes them once and each close adds
			// them back once.
			if (sender is ComboBox && (sender as ComboBox).IsDropDownOpen)
			{
				dgEffectSteps.PreviewMouseLeftButtonDown -= Ctrl_PreviewMouseLeftButtonDown;
				dgEffectSteps.PreviewMouseMove -= Ctrl_PreviewMouseMove;
			}
		}
		private void OnDropDownClosed(object sender, EventArgs e)
		{
			if (sender is ComboBox && !(sender as ComboBox).IsDropDownOpen)
			{
				dgEffectSteps.PreviewMouseLeftButtonDown += Ctrl_PreviewMouseLeftButtonDown;
				dgEffectSteps.PreviewMouseMove += Ctrl_PreviewMouseMove;
			}
		}

		private void ColorValue_GotFocus(object sender, EventArgs e)
		{
			TextBox theTextBox=sender as TextBox;
			if (theTextBox != null)
			{
				// Once the box receives focus it stops being focusable, so later clicks and tab
				// stops skip it.
				theTextBox.Focusable=false;
			}
		}

        /// <summary>
        /// Root folders for the tree; null until Loaded builds them.
        /// </summary>
        private ObservableCollectionEx<Dalie64.DcaApp.FolderItem> mSelectableItems=null;
	}
}
