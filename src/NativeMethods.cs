using System.Runtime.InteropServices;

namespace TDAi.Desktop;

/// <summary>
/// The Windows calls the forms make. Off Windows, stubs/winapi.c stands in for user32 and dwmapi.
/// </summary>
static class NativeMethods
{
    [DllImport("user32.dll")]
    internal static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    internal static extern nint SendMessageW(nint hWnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    internal static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    internal static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hWnd, int attribute, ref int value, int size);

    /// <summary>
    /// Asks for rounded corners (DWMWA_WINDOW_CORNER_PREFERENCE 33, DWMWCP_ROUND 2). The result is
    /// ignored, since Windows before 11 answers with an error and keeps square corners.
    /// </summary>
    internal static void RoundWindow(nint handle)
    {
        var preference = 2;
        _ = DwmSetWindowAttribute(handle, 33, ref preference, sizeof(int));
    }
}
