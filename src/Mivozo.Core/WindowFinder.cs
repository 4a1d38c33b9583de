using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace Mivozo.Core;

/// <summary>A visible top-level window: its handle and on-screen bounds.</summary>
public sealed record WindowInfo(nint Handle, Rectangle Bounds);

/// <summary>
/// Top-level windows for click-to-snap, and keeping the app's own windows out of captures.
/// </summary>
public static class WindowFinder
{
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    private const uint GA_ROOT = 2;
    private const int DWMWA_CLOAKED = 14;

    private delegate bool EnumWindowsProc(nint hwnd, nint data);
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc cb, nint data);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint hwnd, uint flags);

    /// <summary>
    /// Leaves the window out of screen captures (the capture shows what is behind it). Windows
    /// versions before 10 2004 refuse the affinity; the window is then captured like any other.
    /// </summary>
    public static void ExcludeFromCapture(nint hwnd) => SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);

    /// <summary>
    /// Visible top-level windows, front to back (EnumWindows' Z order), with their visible (DWM)
    /// bounds. Minimized, cloaked (other virtual desktop, suspended apps) and empty windows are left
    /// out.
    /// </summary>
    public static List<WindowInfo> TopLevel()
    {
        var list = new List<WindowInfo>();
        // The callback runs synchronously inside EnumWindows, so the list is complete when the call
        // returns.
        EnumWindows((h, _) =>
        {
            if (!IsWindowVisible(h) || Native.IsIconic(h)) return true;
            if (Native.DwmGetWindowAttributeInt(h, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
            // Extended frame bounds leave out the invisible resize borders; GetWindowRect is the
            // fallback, as in CaptureTarget.Window.
            if (Native.DwmGetWindowAttribute(h, Native.DWMWA_EXTENDED_FRAME_BOUNDS, out var r, Marshal.SizeOf<Native.RECT>()) != 0
                && !Native.GetWindowRect(h, out r)) return true;
            var bounds = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
            if (bounds.Width <= 0 || bounds.Height <= 0) return true;
            list.Add(new WindowInfo(h, bounds));
            return true;
        }, 0);
        return list;
    }

    /// <summary>
    /// The front-most top-level window under a screen point, or null. <paramref name="except"/>
    /// (any handle of it, e.g. the selection overlay's) is passed over, so a window covering the
    /// screen can ask what lies below it.
    /// </summary>
    public static WindowInfo? At(Point screenPoint, nint except = 0)
    {
        if (except != 0) except = GetAncestor(except, GA_ROOT);
        return TopLevel().FirstOrDefault(w => w.Handle != except && w.Bounds.Contains(screenPoint));
    }
}
