/*
 * Static helpers for WPF DataGrid and tree work: locating rows, cells and bound values, walking
 * visual and logical parents and children, hit-testing a point to a row, single-click editing and
 * clamping integer text input. Row lookups rely on generated item containers. Virtualized or
 * not-yet-generated rows therefore come back null and are skipped by the index scans.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Dalie64.DcaApp
{
    public static class WpfUtils
    {
        /// <summary>
        /// Matches the signature of GetPosition on drag and mouse event args, so such a method
        /// group can be passed in to yield a point relative to the element given.
        /// </summary>
        public delegate Point GetDragDropPosition(IInputElement theElement);

        // Find the Numeric Row Index for a DataGridRow
        // http://msdn.microsoft.com/en-us/library/system.windows.controls.datagrid(VS.95).aspx
        public static int GetRowIndex(DataGridRow theRow)
        {
            // Returns the row's index in the grid's Items; IndexFromContainer yields -1 for a
            // container it did not generate.
            DataGrid dataGrid = ItemsControl.ItemsControlFromItemContainer(theRow) as DataGrid;
            return dataGrid.ItemContainerGenerator.IndexFromContainer(theRow);
        }

        public static object GetBoundCellValue(DataGridRow theRow, DataGridCell theCell)
        {

            // Expects a bound column with a Binding. The path text is looked up as one property
            // name on the row item, so a simple path such as Name resolves through TypeDescriptor.
            string cellBoundingPath = ((theCell.Column as DataGridBoundColumn).Binding as Binding).Path.Path;

            object currentItem = theRow.Item;
            var propertyDescriptor = TypeDescriptor.GetProperties(currentItem)[cellBoundingPath];
            return propertyDescriptor.GetValue(currentItem);
        }

        /// <summary>
        /// Walks only the visual tree and tests the starting object itself first. Returns null when
        /// no ancestor matches.
        /// </summary>
        public static T FindAncestor<T>(DependencyObject theVisualItem) where T : DependencyObject
        {
            while (theVisualItem != null)
            {
                if (theVisualItem is T)
                {
                    return theVisualItem as T;
                }
                theVisualItem = VisualTreeHelper.GetParent(theVisualItem);
            }
            return default(T);
        }

        /// <summary>
        /// Same walk restricted to UIElements: it stops as soon as a parent is not a UIElement.
        /// </summary>
        private static T FindVisualParent<T>(UIElement theElement) where T : UIElement
        {
            while (theElement != null)
            {
                if (theElement is T)
                {
                    return (T)theElement;
                }
                theElement = VisualTreeHelper.GetParent(theElement) as UIElement;
            }
            return default(T);
        }

        /// <summary>
        /// Unlike FindAncestor, starts at the parent, so the child itself is never returned. It
        /// uses GetParentObject, which also steps through content elements, and recurses once per
        /// level.
        /// </summary>
        public static T TryFindParent<T>(this DependencyObject theChild) where T : DependencyObject
        {
            //get parent item
            DependencyObject parentObject = GetParentObject(theChild);

            //we've reached the end of the tree
            if (parentObject == null)
            {
                return null;
            }

            //check if the parent matches the type we're looking for
            T parent = parentObject as T;
            if (parent != null)
            {
                return parent;
            }
            else
            {
                //use recursion to proceed with next level
                return TryFindParent<T>(parentObject);
            }
        }

        public static DependencyObject GetParentObject(this DependencyObject theChild)
        {
            if (theChild == null)
            {
                return null;
            }

            // Content elements are not visuals, so they are resolved through content and logical
            // parents and never reach VisualTreeHelper.
            ContentElement contentElement = theChild as ContentElement;
            if (contentElement != null)
            {
                DependencyObject parent = ContentOperations.GetParent(contentElement);
                if (parent != null)
                {
                    return parent;
                }

                FrameworkContentElement frameworkContentElement = contentElement as FrameworkContentElement;
                return frameworkContentElement == null ? null : frameworkContentElement.Parent;
            }

            FrameworkElement frameworkElement = theChild as FrameworkElement;
            if (frameworkElement != null)
            {
                // The logical parent takes precedence; the visual parent is used only when Parent
                // is null.
                DependencyObject parent = frameworkElement.Parent;
                if (parent != null)
                {
                    return parent;
                }
            }

            //if it’s not a ContentElement/FrameworkElement, rely on VisualTreeHelper
            return VisualTreeHelper.GetParent(theChild);
        }

        public static T TryFindFromPoint<T>(UIElement theReference, Point thePoint) where T : DependencyObject
        {
            // thePoint is in theReference's coordinates. The hit element itself is checked before
            // its ancestors.
            DependencyObject element = theReference.InputHitTest(thePoint) as DependencyObject;
            if (element == null) return null;
            if (element is T)
            {
                return (T)element;
            }
            return TryFindParent<T>(element);
        }

        public static T GetFirstVisualChild<T>(this DependencyObject theElement) where T : DependencyObject
        {
            if (theElement != null)
            {
                // Depth-first: each child is tested before its own descendants, and the whole
                // subtree of child i is searched before child i+1.
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(theElement); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(theElement, i);
                    if ((child != null) && (child is T))
                    {
                        return (T)child;
                    }
                    T childOfChild = GetFirstVisualChild<T>(child);
                    if (childOfChild != null)
                    {
                        return childOfChild;
                    }
                }
            }
            return null;
        }

        public static bool IsMouseOnTargetRow(Visual theTarget, GetDragDropPosition thePosition)
        {
            // Both the bounds and the position are in theTarget's own coordinate space, since the
            // delegate is called with the target itself. The target must also be an IInputElement.
            Rect posBounds = VisualTreeHelper.GetDescendantBounds(theTarget);
            Point mousePos = thePosition((IInputElement)theTarget);
            return posBounds.Contains(mousePos);
        }

        public static DataGridRow GetRowByIndex(DataGrid theDataGrid, int theIndex)
        {
            // Containers cannot be queried until the generator has finished; afterwards
            // ContainerFromIndex is still null for a virtualized row.
            if (theDataGrid.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated)
            {
                return null;
            }
            return theDataGrid.ItemContainerGenerator.ContainerFromIndex(theIndex) as DataGridRow;
        }

        public static DataGridRow GetRowByItemIndex(DataGrid theDataGrid, int theRowIndex)
        {
            // An out-of-range index or a null grid gives null instead of throwing.
            if ((theDataGrid != null) && (theRowIndex >= 0) && (theRowIndex < theDataGrid.Items.Count))
            {
                // HOW TO Convert an Item to a ListBoxItem?
                // https://msdn.microsoft.com/en-us/library/ff407126.aspx
                // 'ContainerFromItem'
                if (theDataGrid.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated)
                {
                    return null;
                }
                return theDataGrid.ItemContainerGenerator.ContainerFromItem(theDataGrid.Items[theRowIndex]) as DataGridRow;
            }
            return null;
        }

        public static int GetDataGridRowIndex(DataGrid theDataGrid, GetDragDropPosition thePosition)
        {
            // Scans rows in order and returns the first one whose bounds hold the delegate's
            // point, or -1 when none does. Rows without a container are skipped.
            int index = -1;
            for (int i = 0; i < theDataGrid.Items.Count; ++i)
            {
                DataGridRow itm = WpfUtils.GetRowByIndex(theDataGrid, i);
                if ((itm != null) && (WpfUtils.IsMouseOnTargetRow(itm, thePosition)))
                {
                    index = i;
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// Get Data Grid Row Index under the Mouse Cursor
        /// </summary>
        /// <param name="theDataGrid">Data Grid to scan rows in</param>
        public static int GetDataGridRowIndex(DataGrid theDataGrid)
        {
            int index = -1;
            for (int i = 0; i < theDataGrid.Items.Count; ++i)
            {
                DataGridRow row = WpfUtils.GetRowByIndex(theDataGrid, i);
                if (row != null)
                {
                    Rect posBounds = VisualTreeHelper.GetDescendantBounds(row);
                    // Same scan as the overload above, but using the live mouse position relative
                    // to each row.
                    Point mousePos = Mouse.GetPosition(row);
                    if (posBounds.Contains(mousePos))
                    {
                        index = i;
                        break;
                    }
                }
            }
            return index;
        }

        // 1 click but Start editing the cell
        // http://stackoverflow.com/questions/2705169/click-to-edit-datagrid-wpf
        public static bool DataCell1ClickEdit(DataGrid theTable, DataGridCell theCell, RoutedEventArgs e)
        {
            // Returns false when there is nothing to start (already editing, read-only, or a null
            // argument). Otherwise returns true, even if the content type matches none of the
            // branches.
            if ((theTable == null) || (theCell == null) || theCell.IsEditing || theCell.IsReadOnly)
            {
                return false;
            }

            // Focusing makes this cell the grid's current cell, which is the one BeginEdit acts
            // on.
            if (!theCell.IsFocused)
            {
                theCell.Focus();
            }
            // For check box content no edit is started; only the selection is set. The whole row
            // is selected when the grid selects full rows, otherwise just the cell.
            if (theCell.Content is CheckBox)
            {
                // manualy change row/cell selection
                if (theTable.SelectionUnit != DataGridSelectionUnit.FullRow)
                {
                    if (!theCell.IsSelected)
                        theCell.IsSelected = true;
                }
                else
                {
                    DataGridRow row = FindVisualParent<DataGridRow>(theCell);
                    if ((row != null) && !row.IsSelected)
                    {
                        row.IsSelected = true;
                    }
                }
            }
            else if (theCell.Content is ComboBox)
            {
                var cbo = theCell.Content as ComboBox;

                theTable.BeginEdit(e);
                // A synchronous Invoke of an empty delegate at Background priority returns only
                // after the dispatcher has run queued work of higher priority, such as layout. The
                // editing content therefore exists before the drop-down is opened.
                theCell.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
                cbo.IsDropDownOpen = true;
            }
            else if (theCell.Content is ContentPresenter)
            {
                theTable.BeginEdit(e);
                // Same flush for template content, so the editing template is in place when the
                // method returns.
                theCell.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
            }
            return true;
        }

        public static DataGridCell GetCell(DataGrid theDataGrid, int theRowIndex, int theColumnIndex)
        {
            DataGridRow rowContainer = GetRowByItemIndex(theDataGrid, theRowIndex);
            if (rowContainer != null)
            {
                // Cells are containers of the row's DataGridCellsPresenter, indexed like the
                // grid's Columns. A row without a generated container gives null.
                DataGridCellsPresenter presenter = GetFirstVisualChild<DataGridCellsPresenter>(rowContainer);
                if (presenter != null)
                {
                    //try to get the cell but it may possibly be virtualized
                    DataGridCell cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(theColumnIndex);
                    if (cell == null)
                    {
                        //Terminates recycling of the container
                        theDataGrid.ScrollIntoView(rowContainer.Item, theDataGrid.Columns[theColumnIndex]);
                        // Retried once after scrolling; the result can still be null.
                        cell = (DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(theColumnIndex);
                    }
                    return cell;
                }
            }
            return null;
        }

        /// <summary>
        /// Validate TextChanged Value for an Integer TextBox
        /// </summary>
        /// <param name="theTextBox">The TextBox to control</param>
        /// <param name="theMinValue">Minimum Value</param>
        /// <param name="theMaxValue">Maximum Value</param>
        public static bool ValidateTextBoxInt(TextBox theTextBox, int theMinValue = 0, int theMaxValue = 100)
        {
            if (theTextBox != null)
            {
                // If this runs from TextChanged, setting Text raises that event again. The
                // corrected text then validates unchanged and the helper returns null, which ends
                // the cycle.
                string newValue = WpfUtils.ValidateTextNumber(theTextBox.Text, theMinValue, theMaxValue);
                if (!string.IsNullOrEmpty(newValue))
                {
                    theTextBox.Text = newValue;
                    // True means the text was rewritten; false means it was left as is.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Validate an Integer TextBox Value
        /// </summary>
        /// <param name="theNumber">The text to control</param>
        /// <param name="theMinValue">Minimum Value</param>
        /// <param name="theMaxValue">Maximum Value</param>
        public static string ValidateTextNumber(string theNumber, int theMinValue = 0, int theMaxValue = 100)
        {
            if (string.IsNullOrEmpty(theNumber))
            {
                // Empty input becomes the minimum, e.g. "0" with the default bounds.
                return theMinValue.ToString();
            }
            // Maximum number of characters kept, taken from the longer of the two bounds: 0 and
            // 100 give 3.
            int intMinDigits = Math.Max(theMinValue.ToString().Length, theMaxValue.ToString().Length);
            // Extra characters are cut. With bounds 0 and 100, the input 1234 becomes 123, parses
            // above the maximum and yields 100; -5 parses below the minimum and yields 0.
            string tmpValue = (theNumber.Length > intMinDigits) ? theNumber.Substring(0, intMinDigits) : theNumber;
            int currValue;
            if (int.TryParse(tmpValue, out currValue))
            {
                if (currValue < theMinValue)
                {
                    return theMinValue.ToString();
                }
                else if (currValue > theMaxValue)
                {
                    return theMaxValue.ToString();
                }
                else if (!string.Equals(tmpValue, theNumber))
                {
                    // A truncated value that is in range is returned as the new text: 12345 with
                    // bounds 0 and 1000 gives 1234.
                    return tmpValue;
                }
            }
            // Null means keep the text. Either it is already an in-range number, or it does not
            // parse, so abc is left untouched.
            return null;
        }
    }
}
