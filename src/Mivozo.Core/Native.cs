/*
 * Declares the user32, gdi32 and dwmapi entry points, constants and structs needed for screen
 * capture: device contexts, compatible bitmaps, BitBlt copies, reading pixels back with GetDIBits,
 * cursor drawing and window bounds. VirtualScreen combines four GetSystemMetrics calls into the
 * rectangle that spans all monitors.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Mivozo.Core;

internal static class Native
{
    /// <summary>
    /// SRCCOPY makes BitBlt copy source pixels unchanged; CAPTUREBLT can be OR'd in so layered
    /// windows are included in the copy.
    /// </summary>
    public const int SRCCOPY = 0x00CC0020;
    public const int CAPTUREBLT = 0x40000000;

    /// <summary>
    /// The X and Y metrics can be negative when a monitor sits left of or above the primary one; CX
    /// and CY are width and height, not right and bottom edges.
    /// </summary>
    public const int SM_XVIRTUALSCREEN = 76;
    public const int SM_YVIRTUALSCREEN = 77;
    public const int SM_CXVIRTUALSCREEN = 78;
    public const int SM_CYVIRTUALSCREEN = 79;

    public const int CURSOR_SHOWING = 0x00000001;
    public const int DI_NORMAL = 0x0003;
    public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    public const int BI_RGB = 0;
    public const uint DIB_RGB_COLORS = 0;

    [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);
    [DllImport("user32.dll")] public static extern int GetSystemMetrics(int n);

    /// <summary>
    /// Win32 requires cbSize to be set to the struct's byte size before GetCursorInfo is called, or
    /// the call fails.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CURSORINFO
    {
        public int cbSize;
        public int flags;
        public IntPtr hCursor;
        public POINT ptScreenPos;
    }

    [DllImport("user32.dll")] public static extern bool GetCursorInfo(ref CURSORINFO pci);
    [DllImport("user32.dll")] public static extern bool DrawIconEx(IntPtr hdc, int x, int y, IntPtr hIcon, int cx, int cy, int step, IntPtr flicker, int flags);

    /// <summary>
    /// GetIconInfo creates new mask and color bitmaps that the caller must free with DeleteObject;
    /// hbmColor is zero for monochrome cursors.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ICONINFO
    {
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public IntPtr hbmMask;
        public IntPtr hbmColor;
    }

    [DllImport("user32.dll")] public static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO info);

    [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X, Y; }

    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hWnd, out RECT r);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    /// <summary>
    /// DWMWA_EXTENDED_FRAME_BOUNDS gives the visible frame without the invisible resize borders
    /// GetWindowRect includes; size must be the byte size of the out value.
    /// </summary>
    [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out RECT rect, int size);
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")] public static extern int DwmGetWindowAttributeInt(IntPtr hwnd, int attr, out int value, int size);
    [StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }

    [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int w, int h);
    [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll")] public static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h, IntPtr src, int sx, int sy, int rop);

    /// <summary>
    /// biSize must hold the header's byte size, and a negative biHeight asks GetDIBits for top-down
    /// rows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    /// <summary>
    /// The bits buffer is allocated by the caller; for 32-bit BI_RGB it needs width × lines × 4
    /// bytes.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern int GetDIBits(IntPtr hdc, IntPtr hbm, uint start, uint lines, IntPtr bits, ref BITMAPINFOHEADER bmi, uint usage);

    /// <summary>GetSystemMetrics works thread-independently, unlike Screen.AllScreens.</summary>
    public static Rectangle VirtualScreen() => new(
        GetSystemMetrics(SM_XVIRTUALSCREEN), GetSystemMetrics(SM_YVIRTUALSCREEN),
        GetSystemMetrics(SM_CXVIRTUALSCREEN), GetSystemMetrics(SM_CYVIRTUALSCREEN));
}
