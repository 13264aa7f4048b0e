/*
 * Declares Win32 and WinRT entry points for finding the primary monitor from the desktop window,
 * wrapping a DXGI device as a WinRT Direct3D device, and fetching activation factories by class
 * name.
 */
using System.Runtime.InteropServices;

namespace StageLink.Server.Capture.Interop;

internal static class NativeMethods
{
    [DllImport("user32.dll")]
    internal static extern nint GetDesktopWindow();

    [DllImport("user32.dll")]
    internal static extern nint MonitorFromWindow(nint hwnd, uint dwFlags);

    internal const uint MONITOR_DEFAULTTOPRIMARY = 0x00000001;

    [DllImport("d3d11.dll", SetLastError = true)]
    internal static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    /// <summary>
    /// The int results are HRESULTs, and an HSTRING created here for RoGetActivationFactory must
    /// later be released with WindowsDeleteString.
    /// </summary>
    [DllImport("combase.dll", ExactSpelling = true)]
    internal static extern int WindowsCreateString([MarshalAs(UnmanagedType.LPWStr)] string sourceString, int length, out nint hstring);

    [DllImport("combase.dll", ExactSpelling = true)]
    internal static extern int WindowsDeleteString(nint hstring);

    [DllImport("combase.dll", ExactSpelling = true)]
    internal static extern int RoGetActivationFactory(
        nint activatableClassId,
        [In] ref Guid iid,
        out nint factory);
}
