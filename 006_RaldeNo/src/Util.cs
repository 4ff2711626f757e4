/*
 * Reads the screen's horizontal logical DPI through GDI and turns it into a scale factor relative
 * to the standard 96 DPI.
 */
using System;
using System.Runtime.InteropServices;

namespace RaldeNo
{
    public class Util
    {

        // hwnd:デスクトップウィンドウのハンドル
        [DllImport("user32.dll")]
        static extern IntPtr GetDC(IntPtr hwnd);

        // hwnd:デスクトップウィンドウのハンドル
        // hdc:ReleaseするデバイスコンテキストのHANDLE
        [DllImport("user32.dll")]
        static extern IntPtr ReleaseDC(IntPtr hwnd, IntPtr hdc);

        // hdc:デバイスコンテキストのハンドル
        // index:取得する情報
        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hwnd, int index);

        private static readonly int LOGPIXELSX = 88;
        private static readonly int DefaultCaps = 96;

        /// <summary>
        /// Takes the device context for the whole screen, queries LOGPIXELSX and releases the
        /// context before returning the value.
        /// </summary>
        public static int GetDeviceCaps()
        {
            IntPtr hdc = GetDC(IntPtr.Zero);
            int val = GetDeviceCaps(hdc, LOGPIXELSX);
            ReleaseDC(IntPtr.Zero, hdc);
            return val;
        }

        public static float GetDisplayMagnification()
        {
            // The cast to float keeps the fraction in the division; e.g. 144 DPI gives 1.5 and 120
            // gives 1.25.
            float val = (float)GetDeviceCaps() / DefaultCaps;
            return val;
        }

    }
}
