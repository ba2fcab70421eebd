/*
 * The same double-click attached behavior, fixed to Label. Setting a command subscribes
 * PreviewMouseDoubleClick. Clearing it to null unsubscribes. The handler fetches the command
 * stored on the clicked label and executes it with the MouseButtonEventArgs as its parameter,
 * without consulting CanExecute.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dalie64.DcaApp
{
    public static class LabelDblClickBehavior
    {
        public static DependencyProperty OnDoubleClickProperty = DependencyProperty.RegisterAttached("OnDoubleClick", typeof(ICommand),
                                                                            typeof(LabelDblClickBehavior),
                                                                            new UIPropertyMetadata(OnDoubleClick));

        public static void SetOnDoubleClick(DependencyObject target, ICommand value)
        {
            target.SetValue(OnDoubleClickProperty, value);
        }

        static void OnDoubleClick(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            var element = target as Label;

            // The subscription changes only when the value goes between null and non-null, so
            // replacing one command with another leaves a single handler attached.
            if (e.NewValue != null && e.OldValue == null)
                element.PreviewMouseDoubleClick += OnPreviewMouseDoubleClick;
            else if (e.NewValue == null && e.OldValue != null)
                element.PreviewMouseDoubleClick -= OnPreviewMouseDoubleClick;
        }

        static void OnPreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var element = sender as Label;
            // The command is read at click time from the label that raised the event, so later
            // reassignments take effect immediately.
            var command = element.GetValue(OnDoubleClickProperty) as ICommand;
            command.Execute(e);
        }
    }
}
