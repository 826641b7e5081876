/*
 * Declares the user32 calls and message constants needed to start a native title-bar drag: first
 * release the mouse capture, then send a non-client left-button-down on the caption.
 */
using System.Runtime.InteropServices;

namespace LiveCoachAnchorClient.Interop;

internal static class NativeMethods
{
    public const int WM_NCLBUTTONDOWN = 0x00A1;
    public const int HTCAPTION = 2;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ReleaseCapture();

    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
}
