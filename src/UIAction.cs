using System.Windows;

namespace Dalie64.DcaApp
{
    internal static class UIAction
    {
        /// <summary>
        /// Performs action in the context of the UI if the code is
        /// not already running in the context of the UI. Otherwise
        /// the code is ran directly.
        /// This method is preferred over Invoke to avoid deadlocks.
        /// </summary>
        public static void DoInvoke(System.Action action)
        {
            System.Windows.Threading.Dispatcher dispatcher = Application.Current.Dispatcher;
            // Runs inline when there is no dispatcher or the caller is already on the UI thread.
            // Application.Current must be non-null.
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action);
        }

        /// <summary>
        /// Queues the action in the context of the UI if the code is
        /// not already running in the context of the UI. Otherwise
        /// the code is ran directly.
        /// This method is preferred over BeginInvoke to avoid deadlocks.
        /// </summary>
        public static void DoBeginInvoke(System.Action action)
        {
            System.Windows.Threading.Dispatcher dispatcher = Application.Current.Dispatcher;
            // On the UI thread the action runs synchronously, so callers cannot rely on it being
            // deferred.
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action);
        }
    }
}
