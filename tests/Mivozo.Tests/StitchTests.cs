using System.Drawing;
using Mivozo.Core;
using Xunit;

namespace Mivozo.Tests;

public class ScrollStitcherTests
{
    const int W = 200, H = 120;

    /// <summary>A pixel of a page row: every row and every 8 px column band differs.</summary>
    static uint Px(int row, int x) => (uint)((row * 2654435761u) ^ ((uint)(x / 8) * 40503u)) | 0xFF000000;

    /// <summary>A view of the page at a scroll offset, with fixed header/footer rows of their own colour.</summary>
    static byte[] View(int offset, int header = 0, int footer = 0)
    {
        var f = new byte[W * H * 4];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                uint c = y < header ? 0xFF2050A0 : y >= H - footer ? 0xFF606060 | (uint)(y % 5) : Px(offset + y - header, x);
                BitConverter.GetBytes(c).CopyTo(f, (y * W + x) * 4);
            }
        return f;
    }

    static uint At(Bitmap b, int x, int y) => (uint)b.GetPixel(x, y).ToArgb() | 0xFF000000;

    [Fact]
    public void First_frame_then_a_scroll_is_appended_once()
    {
        var st = new ScrollStitcher(W, H);
        Assert.Equal(StitchResult.First, st.Add(View(0)));
        Assert.Equal(H, st.Height);
        Assert.Equal(StitchResult.Appended, st.Add(View(40)));
        Assert.Equal(40, st.LastShift);
        using var bmp = st.ToBitmap();
        Assert.Equal(H + 40, bmp.Height);
        for (int y = 0; y < bmp.Height; y += 7) Assert.Equal(Px(y, 3), At(bmp, 3, y));
    }

    [Fact]
    public void Header_and_sticky_footer_are_kept_once()
    {
        const int hdr = 20, ftr = 16, body = H - hdr - ftr;
        var st = new ScrollStitcher(W, H);
        st.Add(View(0, hdr, ftr));
        Assert.Equal(StitchResult.Appended, st.Add(View(30, hdr, ftr)));
        Assert.Equal(StitchResult.Appended, st.Add(View(60, hdr, ftr)));
        using var bmp = st.ToBitmap();
        Assert.Equal(hdr + body + 60 + ftr, bmp.Height);
        Assert.Equal(0xFF2050A0u, At(bmp, 5, 0));
        for (int r = 0; r < body + 60; r += 5) Assert.Equal(Px(r, 5), At(bmp, 5, hdr + r));
        for (int y = bmp.Height - ftr; y < bmp.Height; y++) Assert.Equal(0xFF606060u | (uint)((y - bmp.Height + H) % 5), At(bmp, 5, y));
    }

    [Fact]
    public void Unchanged_frame_is_End_unalignable_is_NoMatch_and_MaxHeight_stops_growth()
    {
        var st = new ScrollStitcher(W, H) { MaxHeight = H + 50 };
        st.Add(View(0));
        Assert.Equal(StitchResult.End, st.Add(View(0)));
        Assert.Equal(StitchResult.NoMatch, st.Add(View(5000)));
        Assert.Equal(StitchResult.Appended, st.Add(View(40)));
        Assert.Equal(StitchResult.Appended, st.Add(View(80)));
        Assert.Equal(H + 50, st.Height);
    }
}

public class CompositeFrameSourceTests
{
    sealed class Fake : IFrameSource
    {
        public int Width { get; init; }
        public int Height { get; init; }
        public Func<byte[], bool> Grab = _ => false;
        public bool TryGrab(byte[] dest, bool includeCursor) => Grab(dest);
        public void Dispose() { }
    }

    static Fake Solid(Rectangle r, byte b) => new() { Width = r.Width, Height = r.Height, Grab = d => { d.AsSpan().Fill(b); return true; } };

    [Fact]
    public void Parts_land_at_their_offsets()
    {
        var total = new Rectangle(-100, 0, 200, 50);
        Rectangle left = new(-100, 0, 100, 50), right = new(0, 0, 100, 50);
        using var c = new CompositeFrameSource(total, new[] { ((IFrameSource)Solid(left, 10), left), (Solid(right, 200), right) });
        var dest = new byte[200 * 50 * 4];
        Assert.True(c.TryGrab(dest, false));
        Assert.Equal(10, dest[(20 * 200 + 99) * 4]);
        Assert.Equal(200, dest[(20 * 200 + 100) * 4]);
    }

    [Fact]
    public void First_frame_waits_for_content_or_the_grace_period()
    {
        Rectangle a = new(0, 0, 40, 40), b = new(40, 0, 40, 40);
        var blank = new Fake { Width = 40, Height = 40, Grab = d => { Array.Clear(d, 0, d.Length); return true; } };
        using var c = new CompositeFrameSource(new Rectangle(0, 0, 80, 40), new[] { ((IFrameSource)Solid(a, 90), a), (blank, b) });
        var dest = new byte[80 * 40 * 4];
        Assert.False(c.TryGrab(dest, false));
        Thread.Sleep(CompositeFrameSource.BlankGraceMs + 100);
        Assert.True(c.TryGrab(dest, false));
    }

    [Fact]
    public void A_part_that_never_grabs_gets_its_fallback()
    {
        Rectangle a = new(0, 0, 40, 40), b = new(40, 0, 40, 40);
        var dead = new Fake { Width = 40, Height = 40 };
        Rectangle? asked = null;
        using var c = new CompositeFrameSource(new Rectangle(0, 0, 80, 40), new[] { ((IFrameSource)Solid(a, 90), a), (dead, b) },
            r => { asked = r; return Solid(r, 77); });
        var dest = new byte[80 * 40 * 4];
        Assert.False(c.TryGrab(dest, false));
        Thread.Sleep(CompositeFrameSource.FallbackMs + 100);
        Assert.True(c.TryGrab(dest, false));
        Assert.Equal(b, asked);
        Assert.Equal(77, dest[(10 * 80 + 60) * 4]);
    }
}
