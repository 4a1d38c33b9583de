/*
 * Copies a screen rectangle with BitBlt from the screen DC into a memory bitmap of the same size,
 * then reads it back as top-down 32-bit pixels into the caller's buffer. The DCs and the bitmap
 * are created once in the constructor and reused on every grab, and Dispose releases them.
 * DrawCursor is shared with the DXGI source, which paints the cursor onto its own frames through
 * it.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Mivozo.Core;

/// <summary>
/// Screen-DC capture via BitBlt + DIB readback. This is the reference backend. Runs anywhere,
/// maximum compat.
/// </summary>
public sealed class GdiFrameSource : IFrameSource
{
    private readonly Rectangle _r;
    private readonly nint _screenDc, _memDc, _bmp, _old;

    public int Width => _r.Width;
    public int Height => _r.Height;

    public GdiFrameSource(Rectangle rect)
    {
        _r = rect;
        _screenDc = Native.GetDC(IntPtr.Zero);
        _memDc = Native.CreateCompatibleDC(_screenDc);
        _bmp = Native.CreateCompatibleBitmap(_screenDc, rect.Width, rect.Height);
        // _old keeps the memory DC's original bitmap so it can be put back before readback and
        // before disposal.
        _old = Native.SelectObject(_memDc, _bmp);
    }

    public bool TryGrab(byte[] dest, bool includeCursor)
    {
        if (!Native.BitBlt(_memDc, 0, 0, _r.Width, _r.Height,
                _screenDc, _r.X, _r.Y, Native.SRCCOPY | Native.CAPTUREBLT))
            return false;

        // The cursor is drawn into the memory DC before readback, so it becomes part of the
        // returned pixels.
        if (includeCursor) DrawCursor(_memDc, _r.X, _r.Y);

        var bi = new Native.BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<Native.BITMAPINFOHEADER>(),
            biWidth = _r.Width,
            biHeight = -_r.Height,   // negative = top-down
            biPlanes = 1,
            biBitCount = 32,
            biCompression = Native.BI_RGB,
        };

        var gch = GCHandle.Alloc(dest, GCHandleType.Pinned);
        try
        {
            // GetDIBits requires the bitmap to NOT be selected into a DC.
            Native.SelectObject(_memDc, _old);
            int lines = Native.GetDIBits(_memDc, _bmp, 0, (uint)_r.Height, gch.AddrOfPinnedObject(), ref bi, Native.DIB_RGB_COLORS);
            Native.SelectObject(_memDc, _bmp);
            // Success needs every scanline; a partial read returns false.
            return lines == _r.Height;
        }
        finally
        {
            gch.Free();
        }
    }

    internal static void DrawCursor(nint dc, int originX, int originY)
    {
        var ci = new Native.CURSORINFO { cbSize = Marshal.SizeOf<Native.CURSORINFO>() };
        if (!Native.GetCursorInfo(ref ci) || (ci.flags & Native.CURSOR_SHOWING) == 0) return;

        // Compensate for hotspot so the drawn image lands where the tip actually points.
        int hotX = 0, hotY = 0;
        if (Native.GetIconInfo(ci.hCursor, out var ii))
        {
            hotX = ii.xHotspot; hotY = ii.yHotspot;
            // GetIconInfo hands back bitmaps that the caller must delete.
            if (ii.hbmMask != IntPtr.Zero) Native.DeleteObject(ii.hbmMask);
            if (ii.hbmColor != IntPtr.Zero) Native.DeleteObject(ii.hbmColor);
        }
        // Example: a cursor at (500,300) with hotspot (4,4) and origin (100,100) is drawn at
        // (396,196).
        Native.DrawIconEx(dc, ci.ptScreenPos.X - hotX - originX, ci.ptScreenPos.Y - hotY - originY,
            ci.hCursor, 0, 0, 0, IntPtr.Zero, Native.DI_NORMAL);
    }

    public void Dispose()
    {
        Native.SelectObject(_memDc, _old);
        Native.DeleteObject(_bmp);
        Native.DeleteDC(_memDc);
        Native.ReleaseDC(IntPtr.Zero, _screenDc);
    }
}
