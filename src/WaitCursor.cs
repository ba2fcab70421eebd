/*
 * Shows the wait cursor for the lifetime of an instance and restores the previous cursor on
 * Dispose, so it suits a using block. The cursor is set on one element, or application-wide
 * through Mouse.OverrideCursor.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Dalie64.DcaApp
{
    public class WaitCursor : IDisposable
    {
        private Cursor _tempCursor;
        private FrameworkElement _parentControl;

        public WaitCursor()
        {
            _tempCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public WaitCursor(FrameworkElement control)
        {
            // A null control falls back to the application-wide override, the same as the
            // parameterless constructor.
            if (control != null)
            {
                _parentControl = control;
                _tempCursor = _parentControl.Cursor;
                _parentControl.Cursor = Cursors.Wait;
            }
            else
            {
                _tempCursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;
            }
        }

        public void Dispose()
        {
            if (_parentControl != null)
            {
                _parentControl.Cursor = _tempCursor;
            }
            else
            {
                // Restoring the saved value rather than null lets nested instances unwind in
                // reverse order.
                Mouse.OverrideCursor = _tempCursor;
            }
        }
    }
}
