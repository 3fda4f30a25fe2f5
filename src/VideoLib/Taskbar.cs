/*
 * Each call finds the taskbar window again by its class name, Shell_TrayWnd, and hands it to
 * user32's ShowWindow. Nothing is cached between Hide and Show.
 */
using System;
using System.Runtime.InteropServices;

namespace VideoLib
{
    /// <summary>
    /// Hides and shows the Windows taskbar, so a full-screen window covers it.
    /// </summary>
    public static class Taskbar
    {
        /// <summary>
        /// These are Win32 ShowWindow commands: 0 hides the window, and 5 shows it at its current
        /// size and position.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string className, string windowText);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int command);

        public static void Hide()
        {
            ShowWindow(FindWindow("Shell_TrayWnd", null), SW_HIDE);
        }

        public static void Show()
        {
            ShowWindow(FindWindow("Shell_TrayWnd", null), SW_SHOW);
        }
    }
}
