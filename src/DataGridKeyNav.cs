/*
 * A DataGrid that gives the Return key its own meaning. When the current row's container exists
 * and a column is current, it moves focus from the current cell in the direction held by
 * NavigationDirection, starts an edit, and injects a synthetic Down key press. It then syncs the
 * selection to the current item and marks the key as handled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Dalie64.DcaApp
{
    public class DataGridKeyNav : DataGrid
    {
        /// <summary>
        /// Direction for the focus move on Return; if never set, it is the enum default, Next.
        /// </summary>
        public FocusNavigationDirection NavigationDirection { get; set; }

        private void PressKey(Key key)
        {
            // Builds a key-down event with timestamp 0 from the active presentation source and
            // pushes it through the input manager, so it is processed as if typed and reaches
            // whichever element has keyboard focus after the move.
            KeyEventArgs kevent = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, key);
            kevent.RoutedEvent = Keyboard.KeyDownEvent;
            InputManager.Current.ProcessInput(kevent);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Null when the current item has no generated row, for example when it is
                // virtualized out of view; Return is then left unhandled here.
                DataGridRow rowContainer = (DataGridRow)(ItemContainerGenerator.ContainerFromItem(CurrentItem));
                if (rowContainer != null)
                {
                    // IndexOf returns -1 when there is no current column, which selects the second
                    // branch below.
                    int colIndex = Columns.IndexOf(CurrentColumn);
                    DataGridCellsPresenter presenter = WpfUtils.GetFirstVisualChild<DataGridCellsPresenter>(rowContainer);
                    if (colIndex >= 0)
                    {
                        DataGridCell cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(colIndex);
                        cell.MoveFocus(new TraversalRequest(NavigationDirection) { Wrapped = true });
                        BeginEdit();
                        PressKey(Key.Down);
                    }
                    else
                    {
                        CommitEdit();
                        DataGridCell cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(colIndex);
                        cell?.MoveFocus(new TraversalRequest(NavigationDirection) { Wrapped = true });
                    }
                    // Makes the selected item follow the current item after the focus change.
                    this.SelectedItem = CurrentItem;
                    e.Handled = true;
                    this.UpdateLayout();
                }
            }
        }
    }
}
