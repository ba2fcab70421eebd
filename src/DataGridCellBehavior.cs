/*
 * Attaches an ICommand to a DataGridCell through an attached property and runs it on double-click.
 * Setting the property hooks the cell's preview double-click event, and clearing it unhooks the
 * event. The handler reads the command back from the cell at click time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dalie64.DcaApp
{
    public static class DataGridCellBehavior
    {
        public static DependencyProperty OnDoubleClickProperty =
            DependencyProperty.RegisterAttached(
                              "OnDoubleClick",
                              typeof(ICommand),
                              typeof(DataGridCellBehavior),
                              new UIPropertyMetadata(
                                 new PropertyChangedCallback(OnDoubleClick)
                  )
          );

        public static void SetOnDoubleClick(DependencyObject target, ICommand value)
        {
            target.SetValue(OnDoubleClickProperty, value);
        }

        /// <summary>
        /// Subscribes only on a change from null to a command and unsubscribes only on a change
        /// from a command to null. Replacing one command with another keeps a single handler, which
        /// then picks up the new value when it reads the property.
        /// </summary>
        static void OnDoubleClick(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            var cell = target as DataGridCell;
            if (e.NewValue != null && e.OldValue == null)
            {
                cell.PreviewMouseDoubleClick += OnPreviewMouseDoubleClick;
            }
            else if (e.NewValue == null && e.OldValue != null)
            {
                cell.PreviewMouseDoubleClick -= OnPreviewMouseDoubleClick;
            }
        }

        private static void OnPreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var command = (ICommand)((UIElement)sender).GetValue(OnDoubleClickProperty);
            // The mouse event args become the command parameter.
            command.Execute(e);
        }
    }
}
