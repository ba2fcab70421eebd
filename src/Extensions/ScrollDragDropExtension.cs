/*
 * Adds an attached bool property that makes an element scroll while something is dragged over it.
 * Setting the property to true attaches a PreviewDragOver handler. On each drag-over event, the
 * handler picks a ScrollViewer found by WpfUtils below the element, or else one above it. It then
 * scrolls one line up or down when the pointer is within ten pixels of the top or bottom edge.
 * Since the event keeps firing during a drag, scrolling continues while the pointer stays near an
 * edge.
 */
namespace Dalie64.DcaApp.Extensions
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public static class ScrollDragDropExtension
    {
        /// <summary>
        /// The default is false; HandleScrollOnDragDropChanged runs on every change of the value.
        /// </summary>
        public static readonly DependencyProperty ScrollOnDragDropProperty = DependencyProperty.RegisterAttached("ScrollOnDragDrop", typeof(bool), typeof(ScrollDragDropExtension), new PropertyMetadata(false, HandleScrollOnDragDropChanged));

        public static bool GetScrollOnDragDrop(DependencyObject element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }
            return (bool)element.GetValue(ScrollOnDragDropProperty);
        }

        public static void SetScrollOnDragDrop(DependencyObject element, bool value)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }
            element.SetValue(ScrollOnDragDropProperty, value);
        }

        private static void HandleScrollOnDragDropChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement container = d as FrameworkElement;
            if (container != null)
            {
                // Removing the handler before adding it means that setting true twice leaves a
                // single handler. Removing a handler that was never attached does nothing, so
                // setting false is harmless too.
                Unsubscribe(container);

                // true.Equals matches only a boxed true, so false or null leaves the handler
                // detached.
                if (true.Equals(e.NewValue))
                {
                    Subscribe(container);
                }
            }
        }

        private static void Subscribe(FrameworkElement container)
        {
            container.PreviewDragOver += OnContainerPreviewDragOver;
        }

        private static void OnContainerPreviewDragOver(object sender, DragEventArgs e)
        {
            var fe = sender as FrameworkElement;
            if (fe != null)
            {
                // A scroll viewer below the element is tried first, so an element that contains
                // its own scroller scrolls that one instead of an outer scroller.
                var scrollViewer = WpfUtils.GetFirstVisualChild<ScrollViewer>(fe) ?? WpfUtils.FindAncestor<ScrollViewer>(fe);
                if (scrollViewer != null)
                {
                    const Double MARGIN = 10; // pixel when mouse is too close to the container boundary.
                    // The position is relative to the element. For example, with ActualHeight 200,
                    // y = 5 scrolls up, y = 195 scrolls down, and y from 10 to 190 does nothing.
                    Double posY = e.GetPosition(fe).Y;
                    if (posY < MARGIN)
                    {
                        scrollViewer.LineUp();
                    }
                    else if (posY > fe.ActualHeight - MARGIN)
                    {
                        scrollViewer.LineDown();
                    }
                }
            }
        }

        private static void Unsubscribe(FrameworkElement container)
        {
            container.PreviewDragOver -= OnContainerPreviewDragOver;
        }
    }
}
