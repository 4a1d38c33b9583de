using System;
using System.Diagnostics;
using System.Threading;

namespace Mivozo.Core;

/// <summary>
/// Ticks *ahead of* the frame deadline so the sleep overshoot never eats into the frame period.
/// The spin tail absorbs scheduler granularity.
/// </summary>
public sealed class FrameRateGovernor
{
    private readonly long _periodTicks;
    private long _next;

    public FrameRateGovernor(int fps)
    {
        // fps is clamped to 1..120. For example, 30 fps with a 10 MHz counter gives a period of
        // 333,333 ticks.
        _periodTicks = Stopwatch.Frequency / Math.Clamp(fps, 1, 120);
        _next = Stopwatch.GetTimestamp();
    }

    /// <summary>Blocks until the next frame is due. Returns how many frames were already late (0 = on time).</summary>
    public int WaitForNext()
    {
        _next += _periodTicks;
        long now = Stopwatch.GetTimestamp();
        long remaining = _next - now;
        if (remaining > 0)
        {
            int ms = (int)(remaining * 1000 / Stopwatch.Frequency);
            // Sleeping a millisecond short leaves margin for oversleep, and the spin covers the
            // rest.
            if (ms > 2) Thread.Sleep(ms - 1);          // hand the CPU back most of the way
            while (Stopwatch.GetTimestamp() < _next) Thread.SpinWait(50);
            return 0;
        }

        // Behind. Slip the deadline forward a whole number of periods instead of bursting a
        // backlog of frames to "catch up" — that just produces a freeze with fast-forward after.
        int slipped = (int)(-remaining / _periodTicks);
        // For example, being 2.5 periods late slips by 2, so the next call waits only about half a
        // period.
        _next += slipped * _periodTicks;
        return slipped;
    }
}
