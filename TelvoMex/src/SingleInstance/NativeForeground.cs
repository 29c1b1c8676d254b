using System.Runtime.InteropServices;

namespace TelvoMex.App.SingleInstance;

/// <summary>
/// Raises a window above others by its native handle after a hand-off. Windows refuses
/// Activate() from a background process unless the window is also made foreground natively;
/// on X11 and macOS Avalonia's Activate() already raises it, so there is nothing more to do.
/// </summary>
internal static class NativeForeground
{
    public static void BringToFront(IntPtr handle)
    {
        if (!OperatingSystem.IsWindows() || handle == IntPtr.Zero) return;
        ShowWindow(handle, SwRestore);
        SetForegroundWindow(handle);
    }

    private const int SwRestore = 9;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
}
