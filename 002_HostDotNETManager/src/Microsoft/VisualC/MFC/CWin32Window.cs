/*
 * Wraps a raw Win32 window handle as an IWin32Window, so a native window can serve where Windows
 * Forms expects an owner window.
 */
using System;
 
namespace Microsoft.VisualC.MFC
{
    // Helper to represent a Win32 Window.
    public class CWin32Window: System.Windows.Forms.IWin32Window
    {
        public CWin32Window(IntPtr hWnd)
        {
            m_hWnd = hWnd;
        }

        public virtual IntPtr Handle
        {
            get
            {
                return(m_hWnd);
            }
        }
        private IntPtr m_hWnd;
    }
 
}
