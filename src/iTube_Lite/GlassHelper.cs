using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace iTube_Lite
{
    /// <summary>
    /// Extends the glass frame of a window into its client area through the desktop window manager.
    /// </summary>
    public static class GlassHelper
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct MARGINS
        {
            public int cxLeftWidth;
            public int cxRightWidth;
            public int cyTopHeight;
            public int cyBottomHeight;
        }

        [DllImport("dwmapi.dll", PreserveSig = false)]
        private static extern void DwmExtendFrameIntoClientArea(IntPtr hWnd, ref MARGINS pMarInset);

        [DllImport("dwmapi.dll", PreserveSig = false)]
        private static extern bool DwmIsCompositionEnabled();

        /// <summary>
        /// A margin of -1 on every side turns the whole window into a sheet of glass. Returns false,
        /// and leaves the window as it is, when desktop composition is off.
        /// </summary>
        public static bool ExtendGlassFrame(Window window, Thickness margin)
        {
            if (!DwmIsCompositionEnabled())
                return false;

            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            // The glass only shows where both the window and its host draw nothing.
            window.Background = Brushes.Transparent;
            HwndSource.FromHwnd(hwnd).CompositionTarget.BackgroundColor = Colors.Transparent;

            MARGINS margins = new MARGINS();
            margins.cxLeftWidth = (int)margin.Left;
            margins.cxRightWidth = (int)margin.Right;
            margins.cyTopHeight = (int)margin.Top;
            margins.cyBottomHeight = (int)margin.Bottom;
            DwmExtendFrameIntoClientArea(hwnd, ref margins);
            return true;
        }
    }
}
