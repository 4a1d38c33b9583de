using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Mivozo.Core;

/// <summary>
/// Resolves the region to record. Everything coming out of here is in physical (device) pixels
/// after DPI awareness is enabled — mixing coordinate systems is the #1 source of blurry,
/// offset, or wrongly-sized screenshots on scaled displays.
/// </summary>
public static class CaptureTarget
{
    /// <summary>Call once at process start, before any other Win32 call.</summary>
    public static void EnableDpiAwareness()
    {
        // Per-monitor v2: BitBlt/CaptureRegion then operate on true physical pixels.
        Native.SetProcessDpiAwarenessContext(new IntPtr(-4));
    }

    /// <summary>The whole virtual desktop (all monitors), physical pixels.</summary>
    public static Rectangle FullScreen() => Native.VirtualScreen();

    /// <summary>An explicit rectangle, clamped to the virtual screen.</summary>
    public static Rectangle Region(int x, int y, int w, int h)
    {
        // Zero or negative sizes are rejected here, but an area wholly off-screen still passes and
        // comes back as an empty rectangle from the intersect.
        if (w <= 0 || h <= 0) throw new ArgumentException("Region width/height must be positive.");
        return Rectangle.Intersect(new Rectangle(x, y, w, h), Native.VirtualScreen());
    }

    public static IntPtr ForegroundHandle() => Native.GetForegroundWindow();

    /// <summary>
    /// The visible (DWM) rectangle of a window, clamped to the virtual screen.
    /// </summary>
    public static Rectangle Window(IntPtr hwnd = default)
    {
        // A default handle means the current foreground window.
        if (hwnd == IntPtr.Zero) hwnd = Native.GetForegroundWindow();
        if (hwnd == IntPtr.Zero) throw new InvalidOperationException("No foreground window.");
        if (Native.IsIconic(hwnd)) throw new InvalidOperationException("Window is minimized.");

        // Extended frame bounds = what the user actually sees (excludes invisible resize borders).
        if (Native.DwmGetWindowAttribute(hwnd, Native.DWMWA_EXTENDED_FRAME_BOUNDS,
                out Native.RECT r, Marshal.SizeOf<Native.RECT>()) != 0)
        {
            // This is the fallback when the DWM query fails. GetWindowRect includes the invisible
            // resize borders, so the area comes out slightly larger.
            Native.GetWindowRect(hwnd, out r);
        }
        var rect = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        // The result can be smaller than the window when the window hangs partly off the virtual
        // desktop.
        return Rectangle.Intersect(rect, Native.VirtualScreen());
    }

    /// <summary>
    /// x264 requires even dimensions. Snap down.
    /// </summary>
    public static Rectangle ToEven(Rectangle r) => new(r.X, r.Y, r.Width & ~1, r.Height & ~1);
}
