using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;

namespace Mivozo.Core;

public sealed record ScrollOptions(
    int MaxPages = 80,
    int WheelClicks = 3,
    int SettleMs = 120,
    int MaxSettleMs = 1200,
    EngineKind Engine = EngineKind.Auto);

public sealed record ScrollResult(Bitmap Image, int Pages, string Reason);

/// <summary>
/// Scrolls an area page by page and stitches the captures with ScrollStitcher.
/// </summary>
public static class ScrollCapture
{
    [StructLayout(LayoutKind.Sequential)] private struct INPUT { public int type; public MOUSEINPUT mi; }
    [StructLayout(LayoutKind.Sequential)] private struct MOUSEINPUT { public int dx, dy, mouseData, dwFlags, time; public IntPtr extra; }
    private const int MOUSEEVENTF_WHEEL = 0x0800;
    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint n, INPUT[] inputs, int size);
    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out Native.POINT p);

    public static void Wheel(int clicksDown)
    {
        // One wheel notch is 120 units; the negative value scrolls down, so 3 clicks send -360.
        var inp = new[] { new INPUT { type = 0, mi = new MOUSEINPUT { mouseData = -120 * clicksDown, dwFlags = MOUSEEVENTF_WHEEL } } };
        SendInput(1, inp, Marshal.SizeOf<INPUT>());
    }

    public static ScrollResult Run(Rectangle area, ScrollOptions? opt = null,
                                   IProgress<string>? progress = null, CancellationToken ct = default)
    {
        opt ??= new ScrollOptions();
        // The area is normalized before the engine and buffers are sized, so width and height here
        // match the frames the source delivers.
        area = CaptureTarget.ToEven(area);
        using var src = EngineFactory.Create(opt.Engine, area, false, out _);
        var st = new ScrollStitcher(area.Width, area.Height);
        var cur = new byte[area.Width * area.Height * 4];
        var tmp = new byte[cur.Length];

        GetCursorPos(out var savedCursor);
        string reason = "max pages";
        int pages = 0;
        try
        {
            // The mouse wheel goes to the window under the cursor — scroll the area by hovering over it
            // (restored afterwards; the cursor is excluded from the capture).
            SetCursorPos(area.X + area.Width / 2, area.Y + area.Height / 2);
            Thread.Sleep(150);

            // First: wait for stable content.
            GrabStable(src, cur, tmp, opt, first: true);
            // Clones because cur is reused for every grab while the stitcher keeps the array it is
            // given as the previous frame.
            st.Add((byte[])cur.Clone());
            pages = 1;
            int noMatch = 0, stillEnd = 0;

            while (pages < opt.MaxPages && !ct.IsCancellationRequested)
            {
                // The cursor is moved back to the centre before every wheel step so the input
                // still reaches the area if the cursor was moved meanwhile.
                SetCursorPos(area.X + area.Width / 2, area.Y + area.Height / 2);
                Wheel(opt.WheelClicks);
                GrabStable(src, cur, tmp, opt, first: false);
                var res = st.Add((byte[])cur.Clone());

                if (res == StitchResult.End)
                {
                    // Lets the view settle: at the end the last captured frame repeats; lazy loading does not.
                    if (++stillEnd >= 3) { reason = "reached the end"; break; }
                    Thread.Sleep(250);
                    continue;
                }
                stillEnd = 0;
                if (res == StitchResult.NoMatch)
                {
                    // Three failed alignments in a row stop the run; a NoMatch does not count as a
                    // page.
                    if (++noMatch >= 3) { reason = "could not align frames (animated or non-scrolling area?)"; break; }
                    continue;
                }
                noMatch = 0;
                pages++;
                progress?.Report($"page {pages}, height {st.Height}px");
                if (st.Height >= st.MaxHeight) { reason = "max height"; break; }
            }
            // Cancellation overrides whatever reason was set before, including a break on the same
            // pass.
            if (ct.IsCancellationRequested) reason = "cancelled";
        }
        finally
        {
            // Restores the cursor even when a grab throws.
            SetCursorPos(savedCursor.X, savedCursor.Y);
        }
        return new ScrollResult(st.ToBitmap(), pages, reason);
    }
    /// <summary>
    /// Grab frame until it appears constant – lazy-loaded content takes some time.
    /// The first frame gets a shorter initial wait.
    /// </summary>
    private static void GrabStable(IFrameSource src, byte[] cur, byte[] tmp, ScrollOptions o, bool first)
    {
        var sw = Stopwatch.StartNew();
        // The stopwatch starts before this sleep, so the 3000, 3500 and MaxSettleMs limits include
        // the initial wait.
        Thread.Sleep(first ? 50 : o.SettleMs);
        while (!src.TryGrab(cur, false))
        {
            if (sw.ElapsedMilliseconds > 3000) throw new InvalidOperationException("No frame.");
            Thread.Sleep(20);
        }
        // Compositor (Qt Quick / DWM) may briefly output black frames while the window seeds its surface.
        while (Screenshot.IsBlank(cur) && sw.ElapsedMilliseconds < 3500)
        {
            Thread.Sleep(40);
            src.TryGrab(cur, false);
        }
        // Keeps grabbing until two consecutive frames are equal or MaxSettleMs has passed since
        // the start; with the 120 ms default sleep and 1200 ms limit there are at most about 18
        // comparisons.
        while (sw.ElapsedMilliseconds < o.MaxSettleMs)
        {
            Thread.Sleep(60);
            if (!src.TryGrab(tmp, false)) break;
            if (cur.AsSpan().SequenceEqual(tmp)) break;
            Buffer.BlockCopy(tmp, 0, cur, 0, cur.Length);
        }
    }
}
