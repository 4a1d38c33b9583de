/*
 * Captures a screen rectangle through a frame source from EngineFactory, retries until a frame
 * arrives and waits briefly while it is all black, then turns the packed BGRA buffer into a
 * bitmap. Save chains Capture and SaveBitmap and returns the engine actually used.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Mivozo.Core;

public static class Screenshot
{
    // True if every sampled pixel in the frame is black.
    internal static bool IsBlank(byte[] bgra)
    {
        // Samples about 4096 pixels and keeps the step a multiple of 4, so each sample starts on a
        // pixel. For example, 1920×1080 gives 2073600 / 4096 = 506 pixels, so the step is 2024
        // bytes. Max(4, …) makes small frames check every pixel. Alpha is ignored.
        int step = Math.Max(4, bgra.Length / 4 / 4096 * 4);
        for (int i = 0; i + 2 < bgra.Length; i += step)
            if ((bgra[i] | bgra[i + 1] | bgra[i + 2]) != 0) return false;
        return true;
    }

    /// <summary>Capture a rectangle (DPI coordinates) into a 32-bit RGB bitmap.</summary>
    public static Bitmap Capture(Rectangle rect, bool includeCursor, EngineKind engine, out EngineKind used)
    {
        if (rect.Width <= 0 || rect.Height <= 0) throw new ArgumentException("Empty capture area.");
        using var src = EngineFactory.Create(engine, rect, includeCursor, out used);
        var buf = new byte[src.Width * src.Height * 4];
        bool got = false;
        // Allows up to 150 tries 20 ms apart, about 3 s, before giving up.
        for (int i = 0; i < 150 && !got; i++)
        {
            got = src.TryGrab(buf, includeCursor);
            if (!got) Thread.Sleep(20);
        }
        if (!got) throw new InvalidOperationException("Capture failed (no frame).");
        // While the frame is all black, wait briefly and grab again.
        for (int i = 0; i < 30 && IsBlank(buf); i++)
        {
            // Waits at most about 1.5 s. A failed grab leaves the buffer as it was, and a
            // still-black frame is returned anyway.
            Thread.Sleep(50);
            src.TryGrab(buf, includeCursor);
        }
        return FromBgra(buf, src.Width, src.Height);
    }

    public static Bitmap FromBgra(byte[] buf, int w, int h)
    {
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppRgb);
        var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        try
        {
            // Copies row by row because Stride may exceed w*4, while the source rows are packed
            // tightly.
            for (int y = 0; y < h; y++)
                Marshal.Copy(buf, y * w * 4, bd.Scan0 + y * bd.Stride, w * 4);
        }
        finally { bmp.UnlockBits(bd); }
        return bmp;
    }

    public static void SaveBitmap(Bitmap bmp, string path)
    {
        // GetFullPath ensures a bare file name still yields a directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The extension is matched case-insensitively. Unknown or missing extensions fall back to
        // PNG.
        ImageFormat fmt = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => ImageFormat.Jpeg,
            ".bmp" => ImageFormat.Bmp,
            _ => ImageFormat.Png
        };
        bmp.Save(path, fmt);
    }

    public static EngineKind Save(Rectangle rect, string path, bool includeCursor, EngineKind engine = EngineKind.Auto)
    {
        using var bmp = Capture(rect, includeCursor, engine, out var used);
        SaveBitmap(bmp, path);
        return used;
    }
}
