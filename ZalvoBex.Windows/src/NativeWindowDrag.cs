using System.Windows;
using System.Windows.Interop;
using LiveCoachAnchorClient.Interop;

namespace LiveCoachAnchorClient.Wpf.Services;

public static class NativeWindowDrag
{
    /// <summary>
    /// Hands the pressed mouse to Windows as a title-bar drag, so a borderless window moves.
    /// </summary>
    public static void BeginDrag(Window window)
    {
        NativeMethods.ReleaseCapture();
        NativeMethods.SendMessage(new WindowInteropHelper(window).Handle, NativeMethods.WM_NCLBUTTONDOWN, NativeMethods.HTCAPTION, IntPtr.Zero);
    }
}
