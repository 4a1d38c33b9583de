/*
 * Picks and builds a capture source by trying engines in turn until one constructs, and splits
 * areas that span monitors into one Windows.Graphics.Capture source per monitor. Create derives
 * the order from the requested kind and returns the first source that Build manages to make,
 * reporting its kind in used. GDI failures are never caught, so they reach the caller. Monitors
 * lists monitor handles and rectangles for the split. CompositeFrameSource grabs each part into
 * its own buffer, pastes the buffers into the caller's frame at their offsets, holds back the
 * first frame until every part is ready, and swaps a part that stays empty for a fallback source.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Mivozo.Core;

/// <summary>
/// WGC → DXGI → GDI ladder, and the multi-monitor composite that makes an Area spanning 2+
/// monitors work under WGC.
/// </summary>
public static class EngineFactory
{
    public static IFrameSource Create(EngineKind want, Rectangle rect, bool cursor,
        out EngineKind used, nint window = default)
    {
        // Example: Auto tries Wgc, then Dxgi, then Gdi; Dxgi tries Dxgi, then Gdi; Gdi alone has
        // no fallback.
        EngineKind[] order = want switch
        {
            EngineKind.Gdi => [EngineKind.Gdi],
            EngineKind.Auto => [EngineKind.Wgc, EngineKind.Dxgi, EngineKind.Gdi],
            _ => [want, EngineKind.Gdi],
        };

        Exception? last = null;
        foreach (var k in order)
        {
            try
            {
                var source = Build(k, rect, cursor, window);
                used = k;
                return source;
            }
            catch (Exception ex) when (k != EngineKind.Gdi) { last = ex; }
        }
        throw new InvalidOperationException("No capture engine available: " + last?.Message, last);
    }

    private static IFrameSource Build(EngineKind k, Rectangle rect, bool cursor, nint window)
    {
        switch (k)
        {
            case EngineKind.Gdi: return new GdiFrameSource(rect);
            case EngineKind.Dxgi: return new DxgiFrameSource(rect);
            case EngineKind.Wgc:
            {
                if (!WgcFrameSource.IsSupported)
                    throw new NotSupportedException("Windows.Graphics.Capture not supported");
                // A window handle skips the monitor split and captures that window directly.
                if (window != default) return WgcFrameSource.ForWindow(window, cursor);

                var parts = new List<(IFrameSource Src, Rectangle Screen)>();
                try
                {
                    foreach (var m in Monitors.All())
                    {
                        // Example: rect (0,0,3840,1080) over monitors (0,0,1920,1080) and
                        // (1920,0,1920,1080) gives two parts, which land at x offsets 0 and 1920
                        // in the composite.
                        var part = Rectangle.Intersect(rect, m.Bounds);
                        if (part.IsEmpty) continue;
                        parts.Add((WgcFrameSource.ForMonitor(m.Handle, m.Bounds, part, cursor), part));
                    }
                    if (parts.Count == 0) throw new InvalidOperationException("Area is outside every monitor.");
                    // A single part that covers the whole rect needs no composite, so its source
                    // is returned as is.
                    if (parts.Count == 1 && parts[0].Screen == rect) return parts[0].Src;
                    return new CompositeFrameSource(rect, parts);
                }
                catch
                {
                    // Sources already created are disposed before rethrowing, so a failed WGC
                    // attempt leaves nothing open when the ladder moves on.
                    foreach (var (s, _) in parts) s.Dispose();
                    throw;
                }
            }
            default: throw new ArgumentOutOfRangeException(nameof(k));
        }
    }
}

/// <summary>Physical-pixel rectangle of one monitor, for WGC's GraphicsCaptureItem.</summary>
public sealed record MonitorInfo(nint Handle, Rectangle Bounds);

public static class Monitors
{
    private delegate bool MonitorEnumProc(nint h, nint dc, ref Native.RECT r, nint data);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorEnumProc cb, nint data);

    public static List<MonitorInfo> All()
    {
        var list = new List<MonitorInfo>();
        // The callback runs during the call, once per monitor, and returns true to keep
        // enumerating; each rectangle is in virtual-desktop coordinates.
        EnumDisplayMonitors(0, 0, (nint h, nint _, ref Native.RECT r, nint _) =>
        {
            list.Add(new MonitorInfo(h, Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom)));
            return true;
        }, 0);
        return list;
    }
}

/// <summary>
/// Runs one source per monitor and copies each part into its slot. The composite reports its
/// first frame only once every slot has shown real content or the blank grace period has
/// passed, so a spanning recording doesn't open on a black zone. A part that yields nothing
/// after the fallback period gets a lazy GDI fallback for itself.
/// </summary>
public sealed class CompositeFrameSource : IFrameSource
{
    internal const int BlankGraceMs = 1500;
    internal const int FallbackMs = 2000;

    public int Width { get; }
    public int Height { get; }

    private readonly List<Part> _parts = new();
    private readonly System.Diagnostics.Stopwatch _age = System.Diagnostics.Stopwatch.StartNew();
    private readonly Func<Rectangle, IFrameSource> _fallbackFactory;
    private bool _ready;

    public CompositeFrameSource(Rectangle total,
        IEnumerable<(IFrameSource Src, Rectangle Screen)> parts,
        Func<Rectangle, IFrameSource>? fallbackFactory = null)
    {
        Width = total.Width;
        Height = total.Height;
        // Without a factory, a failing part falls back to GDI over its own screen rectangle.
        _fallbackFactory = fallbackFactory ?? (r => new GdiFrameSource(r));
        foreach (var (src, screen) in parts)
            _parts.Add(new Part(src, screen,
                new Rectangle(screen.X - total.X, screen.Y - total.Y, screen.Width, screen.Height)));
    }

    public bool TryGrab(byte[] dest, bool includeCursor)
    {
        long age = _age.ElapsedMilliseconds;
        bool any = false;
        foreach (var p in _parts)
        {
            // A part that has produced no frame after 2000 ms gets a fallback; a factory exception
            // is ignored, so creation is tried again on the next call.
            if (p.Fallback == null && !p.Got && age >= FallbackMs)
            {
                try { p.Fallback = _fallbackFactory(p.Screen); } catch { }
            }
            bool ok;
            try
            {
                ok = (p.Fallback ?? p.Src).TryGrab(p.Buf, includeCursor);
            }
            catch when (p.Fallback != null) { ok = false; }
            if (ok)
            {
                any = true;
                p.Got = true;
                if (!p.Content && !Screenshot.IsBlank(p.Buf)) p.Content = true;
            }
        }
        // Every part that has ever grabbed is copied, so a part that misses this call keeps its
        // previous pixels; each row lands at pixel (Dest.Y+row)*Width+Dest.X in dest.
        foreach (var p in _parts)
        {
            if (!p.Got) continue;
            int rowBytes = p.Dest.Width * 4;
            for (int row = 0; row < p.Dest.Height; row++)
                Buffer.BlockCopy(p.Buf, row * rowBytes, dest,
                    ((p.Dest.Y + row) * Width + p.Dest.X) * 4, rowBytes);
        }
        // Once ready, the result is whether any part grabbed on this call; before that, false is
        // returned until the check below passes, and readiness then stays set.
        if (_ready) return any;
        // Ready once every slot has real content, or the grace period has passed.
        if (!_parts.All(p => p.Got && (p.Content || age >= BlankGraceMs))) return false;
        _ready = true;
        return true;
    }

    public void Dispose()
    {
        foreach (var p in _parts)
        {
            p.Src.Dispose();
            p.Fallback?.Dispose();
        }
    }

    private sealed class Part
    {
        public readonly IFrameSource Src;
        public readonly Rectangle Screen;   // physical, virtual-desktop coords
        public readonly Rectangle Dest;     // where this part lands inside the total frame
        public readonly byte[] Buf;
        public bool Got, Content;
        public IFrameSource? Fallback;
        public Part(IFrameSource src, Rectangle screen, Rectangle dest)
        { Src = src; Screen = screen; Dest = dest; Buf = new byte[dest.Width * dest.Height * 4]; }
    }
}
