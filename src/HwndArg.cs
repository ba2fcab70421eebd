/*
 * Adapts a Win32 window handle, taken from a WPF visual or given directly, to the WinForms
 * IWin32Window interface.
 */
using System;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// WPF WindowInteropHelper like for WinForm IWin32Window
    /// </summary>
    public class HwndArg : System.Windows.Forms.IWin32Window
    {
        public HwndArg(Visual theVisual)
        {
            // The visual must be hosted in an HwndSource, that is, shown in a window.
            HwndSource hw = (HwndSource)HwndSource.FromVisual(theVisual);
            this.Handle = hw.Handle;
        }

        public HwndArg(IntPtr theHandle)
        {
            this.Handle = theHandle;
        }

        public IntPtr Handle
        {
            get;
            private set;
        }
    }
}
