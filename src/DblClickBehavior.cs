/*
 * An attached property that runs an ICommand when an element of type T is double-clicked. Changing
 * the property from null to a command subscribes a shared static handler. Changing it back to null
 * unsubscribes that handler. Swapping one command for another keeps the single subscription,
 * because the handler reads the property's current value at click time and passes the mouse event
 * args as the command parameter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dalie64.DcaApp
{
    public static class DblClickBehavior<T> where T : ContentControl
    {
        public static DependencyProperty OnDoubleClickProperty = DependencyProperty.RegisterAttached("OnDoubleClick", typeof(ICommand), 
                                                                            typeof(DblClickBehavior<T>),
                                                                            new UIPropertyMetadata(OnDoubleClick));

        public static void SetOnDoubleClick(DependencyObject target, ICommand value)
        {
            target.SetValue(OnDoubleClickProperty, value);
        }

        static void OnDoubleClick(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            var element = target as T;

            // Only the null-to-value and value-to-null transitions touch the subscription, so
            // repeated non-null assignments do not stack handlers.
            if (e.NewValue != null && e.OldValue == null)
                element.PreviewMouseDoubleClick += OnPreviewMouseDoubleClick;
            else if (e.NewValue == null && e.OldValue != null)
                element.PreviewMouseDoubleClick -= OnPreviewMouseDoubleClick;
        }

        static void OnPreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var element = sender as T;
            // Looked up per click, so the most recently assigned command is the one executed;
            // CanExecute is not checked.
            var command = element.GetValue(OnDoubleClickProperty) as ICommand;
            command.Execute(e);
        }
    }
}
