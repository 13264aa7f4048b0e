/*
 * Asks Windows, through SetWindowDisplayAffinity, to exclude a window from screen capture or to
 * restore normal display.
 */
using System;
using System.Runtime.InteropServices;

namespace StageLink.Client
{
    internal static class WindowCaptureExclusion
    {
        private const uint WdaNone = 0x00000000u;
        private const uint WdaExcludeFromCapture = 0x00000011u;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint dwAffinity);

        public static void SetExcluded(IntPtr windowHandle, bool excluded)
        {
            try
            {
                // The returned flag is ignored and any exception swallowed, so a failed call is
                // silent to the caller.
                SetWindowDisplayAffinity(windowHandle, excluded ? WdaExcludeFromCapture : WdaNone);
            }
            catch
            {
            }
        }
    }
}
