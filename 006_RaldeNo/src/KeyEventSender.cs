namespace RaldeNo
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    /// <summary>
    /// Sends a key to another program's main window and brings a window back to the front.
    /// </summary>
    internal static class KeyEventSender
    {
        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Posts one key, written as SendKeys writes it (for example "{F5}"), to the main window of
        /// the process as a key-down and a key-up message.
        /// </summary>
        public static void SendKeyEvent(int pid, string keys)
        {
            IntPtr hWnd = Process.GetProcessById(pid).MainWindowHandle;
            var key = (Keys)Enum.Parse(typeof(Keys), keys.Trim('{', '}'), true);
            PostMessage(hWnd, (int)MessaegId.WM_KEYDOWN, (IntPtr)key, IntPtr.Zero);
            PostMessage(hWnd, (int)MessaegId.WM_KEYUP, (IntPtr)key, IntPtr.Zero);
        }

        public static void BringMyselfToFront(IntPtr hWnd)
        {
            SetForegroundWindow(hWnd);
        }
    }
}
