/*
 * BackgroundWorker that also implements the progress and message interfaces itself, so worker code
 * can report through it, and that can cancel itself after a timeout. ShowProgress and
 * ResetProgressIndicator go through ReportProgress. OnProgressChanged then forwards each report to
 * the wrapped indicator, or raises the normal ProgressChanged event when there is none. On
 * completion the indicator is reset and released; after that, logging stops and message boxes can
 * only use the root element.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Implement IProgressIndicator and  use .ResetProgressIndicator or .ShowProgress function
    /// Use as a BackgroundWorker
    /// Message queued in IProgressIndicator.Logger
    /// </summary>
    public class ProgressTask : BackgroundWorker, IProgressIndicator, IMessageDisplay
    {
        private IProgressIndicator mProgressIndicator;
        private UIElement mRootElement;
        private DispatcherTimer mTimeoutTimer;

        public ProgressTask(IProgressIndicator theIndicator)
            : this(theIndicator, 0, null)
        {
        }

        public ProgressTask(IProgressIndicator theIndicator, UIElement theRoot)
            : this(theIndicator, 0, theRoot)
        {
        }

        public ProgressTask(IProgressIndicator theIndicator, int theTimeout, UIElement theRoot = null)
        {
            mProgressIndicator = theIndicator;
            mRootElement = theRoot;

            // Required, since ShowProgress and ResetProgressIndicator call ReportProgress, which
            // throws when progress reporting is off.
            this.WorkerReportsProgress = true;
            if (theTimeout > 0)
            {
                this.WorkerSupportsCancellation = true;

                mTimeoutTimer = new DispatcherTimer();
                mTimeoutTimer.Tick += TimeoutTimer_Tick;
                // The arguments are days, hours, minutes and seconds, so theTimeout is in seconds:
                // 30 gives a 30-second interval. The timer starts here, so the timeout counts from
                // construction, not from RunWorkerAsync.
                mTimeoutTimer.Interval = new TimeSpan(0, 0, 0, theTimeout);
                mTimeoutTimer.Start();
            }
        }

        /// <summary>
        /// Fires at most once: the handler detaches and stops the timer before requesting
        /// cancellation. The work ends early only if the DoWork code polls CancellationPending.
        /// </summary>
        private void TimeoutTimer_Tick(object sender, EventArgs e)
        {
            if (this.WorkerSupportsCancellation && (mTimeoutTimer != null))
            {
                mTimeoutTimer.Tick -= TimeoutTimer_Tick;
                mTimeoutTimer.Stop();
                mTimeoutTimer.IsEnabled = false;
                this.CancelAsync();
            }
            mTimeoutTimer = null;
        }

        protected override void OnProgressChanged(ProgressChangedEventArgs e)
        {
            // Once cancellation is pending, further progress reports are dropped.
            if (this.WorkerReportsProgress && (!this.CancellationPending))
            {
                if (mProgressIndicator != null)
                {
                    string message = (e.UserState != null) ? e.UserState.ToString() : null;
                    mProgressIndicator.ShowProgress(e.ProgressPercentage, message);
                }
                else
                {
                    base.OnProgressChanged(e);
                }
            }
        }

        protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
        {
            if (mTimeoutTimer != null)
            {
                mTimeoutTimer.Stop();
            }
            if (this.WorkerReportsProgress && (mProgressIndicator != null))
            {
                mProgressIndicator.ResetProgressIndicator();
            }
            // Clearing the fields here means a later LogMessage is ignored and ShowMessageBox can
            // only fall back to the root element.
            mProgressIndicator = null;
            mTimeoutTimer = null;
            base.OnRunWorkerCompleted(e);
        }

        public void ResetProgressIndicator()
        {
            // Reaches the indicator as ShowProgress(0, null), not as the indicator's own
            // ResetProgressIndicator, which is called only at completion.
            this.ReportProgress(0);
        }

        public void ShowProgress(int theValue, string theMessage)
        {
            this.ReportProgress(theValue, theMessage);
        }

        public MessageBoxResult ShowMessageBox(string theMessage,
                                               string theCaption = null,
                                               MessageBoxButton theButtons = MessageBoxButton.OK,
                                               MessageBoxImage theIcon = MessageBoxImage.None)
        {
            // The root element takes precedence over the indicator, and a null caption is passed
            // on as an empty string. None is returned when neither is available. This code does
            // not marshal the call; it runs on whichever thread calls it.
            if (mRootElement is IMessageDisplay)
            {
                return (mRootElement as IMessageDisplay).ShowMessageBox(theMessage, (theCaption == null) ? string.Empty : theCaption, theButtons, theIcon);
            }
            else if (mProgressIndicator != null)
            {
                return mProgressIndicator.ShowMessageBox(theMessage, (theCaption == null) ? string.Empty : theCaption, theButtons, theIcon);
            }
            return MessageBoxResult.None;
        }

        /// <summary>
        /// Report a message to parent (IProgressIndicator)
        /// </summary>
        /// <param name="theMessage"></param>
        public void LogMessage(string theMessage)
        {
            if (mProgressIndicator != null)
            {
                mProgressIndicator.LogMessage(theMessage);
            }
        }
    }
}
