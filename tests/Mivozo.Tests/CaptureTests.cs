/*
 * Tests capture on the live screen over borderless, top-most forms this class paints itself,
 * checking the pixels against what the forms drew. Show opens a form, waits for its first paint
 * and pumps a little longer. Expected (for the quarter forms) and Page.Draw (for the scrolling
 * page) give the colour each captured pixel must have. Scroll runs ScrollCapture on a pool thread
 * while the test thread keeps pumping, so the page can repaint as it scrolls. The hotkey test
 * types keys through XTest on its own display connection and records WM_HOTKEY ids in a WndProc
 * override.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Mivozo.Core;
using Xunit;

namespace Mivozo.Tests;

/// <summary>
/// Still, window and scrolling capture and window queries on the real screen (an X display here),
/// over borderless forms these tests paint themselves. Forms are made and pumped on the test thread.
/// </summary>
[Collection("Screen")]
public class CaptureTests
{
    /// <summary>
    /// Top-left, top-right, bottom-left, bottom-right: index = column + 2 × row, as the paint
    /// handler and Expected both use.
    /// </summary>
    static readonly Color[] Quarters = { Color.FromArgb(200, 40, 60), Color.FromArgb(30, 140, 220), Color.FromArgb(250, 210, 0), Color.FromArgb(20, 120, 40) };

    /// <summary>
    /// DoEvents handles this thread's messages, so the forms keep painting while a test waits.
    /// </summary>
    static void Pump(int ms)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
    }

    static Form Show(Rectangle bounds, string title, Control? content = null)
    {
        var f = new Form
        {
            FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = bounds,
            Text = title, ShowInTaskbar = false, TopMost = true,
        };
        // Given content fills the form and draws itself; otherwise the form paints the four
        // quarters.
        if (content != null) { content.Dock = DockStyle.Fill; f.Controls.Add(content); }
        else f.Paint += (_, e) =>
        {
            // Four quarters, each its own colour.
            int w = f.ClientSize.Width / 2, h = f.ClientSize.Height / 2;
            // Quarter i starts at x = i % 2 × w and y = i / 2 × h.
            for (int i = 0; i < 4; i++)
                using (var b = new SolidBrush(Quarters[i])) e.Graphics.FillRectangle(b, i % 2 * w, i / 2 * h, w, h);
        };
        // The flag hangs on whichever control draws what the test will capture.
        bool painted = false;
        (content ?? f).Paint += (_, _) => painted = true;
        f.Show();
        // Until the first paint has reached the screen (a slow first start gets up to 5 s).
        for (int i = 0; i < 500 && !painted; i++) Pump(10);
        // A margin after the first paint.
        Pump(200);
        return f;
    }

    /// <summary>
    /// With a 240×160 form, (130, 20) is in the right half and top half, giving index 1, the blue
    /// quarter.
    /// </summary>
    static Color Expected(int x, int y, Size s) => Quarters[(x < s.Width / 2 ? 0 : 1) + (y < s.Height / 2 ? 0 : 2)];

    /// <summary>
    /// Drops alpha so only the colour is compared.
    /// </summary>
    static int Rgb(Color c) => c.ToArgb() & 0xFFFFFF;

    [Fact]
    public void Region_capture_and_save_give_the_window_pixels_exactly_through_GDI()
    {
        var r = new Rectangle(200, 150, 240, 160);
        using var f = Show(r, "quarters");
        // The window's screen rectangle comes back exactly as the form was placed.
        Assert.Equal(r, CaptureTarget.Window(f.Handle));

        // Auto must settle on GDI here, with a source the size of the area.
        using (var src = EngineFactory.Create(EngineKind.Auto, r, false, out var engine))
        {
            Assert.Equal(EngineKind.Gdi, engine);
            Assert.Equal(r.Size, new Size(src.Width, src.Height));
        }
        // A 2 px margin of the desktop around the window: the window lands exactly in its place.
        var area = Rectangle.Inflate(r, 2, 2);
        using var bmp = Screenshot.Capture(area, false, EngineKind.Auto, out var used);
        Assert.Equal(EngineKind.Gdi, used);
        Assert.Equal(area.Size, bmp.Size);
        for (int y = 0; y < r.Height; y++)
            for (int x = 0; x < r.Width; x++)
                Assert.Equal(Rgb(Expected(x, y, r.Size)), Rgb(bmp.GetPixel(x + 2, y + 2)));
        // The corner of the margin is desktop, not the window's red quarter.
        Assert.NotEqual(Rgb(Quarters[0]), Rgb(bmp.GetPixel(0, 0)));

        var path = Path.Combine(Path.GetTempPath(), "mivozo-tests", "region.png");
        Assert.Equal(EngineKind.Gdi, Screenshot.Save(r, path, false));
        using var saved = new Bitmap(path);
        Assert.Equal(r.Size, saved.Size);
        for (int i = 0; i < 4; i++)
            Assert.Equal(Rgb(Quarters[i]), Rgb(saved.GetPixel(i % 2 * 180 + 30, i / 2 * 100 + 30)));
    }

    [Fact]
    public void Cursor_is_drawn_at_the_pointer_only_when_asked()
    {
        var r = new Rectangle(200, 150, 240, 160);
        using var f = Show(r, "cursor");
        // In area coordinates this is (60, 40), inside the top-left quarter.
        Cursor.Position = new Point(260, 190);
        Pump(200);
        using var plain = Screenshot.Capture(r, false, EngineKind.Gdi, out _);
        using var with = Screenshot.Capture(r, true, EngineKind.Gdi, out _);
        var changed = new List<Point>();
        for (int y = 0; y < r.Height; y++)
            for (int x = 0; x < r.Width; x++)
            {
                // Without the cursor, the capture equals the painted quarters pixel for pixel.
                Assert.Equal(Rgb(Expected(x, y, r.Size)), Rgb(plain.GetPixel(x, y)));
                if (Rgb(with.GetPixel(x, y)) != Rgb(plain.GetPixel(x, y))) changed.Add(new Point(x, y));
            }
        // The cursor image lies around the pointer at (60, 40) inside the area, nowhere else.
        Assert.True(changed.Count > 20, $"{changed.Count} pixels changed");
        // Every changed pixel is within 40 px of the pointer on both axes.
        Assert.All(changed, p => Assert.True(Math.Abs(p.X - 60) < 40 && Math.Abs(p.Y - 40) < 40, p.ToString()));
    }

    [Fact]
    public void FullScreen_is_the_screen_and_Monitors_list_it()
    {
        var screen = Screen.PrimaryScreen.Bounds;
        Assert.Equal(screen, CaptureTarget.FullScreen());
        var all = Monitors.All();
        Assert.Equal(Screen.AllScreens.Length, all.Count);
        // The union of all monitor bounds is asserted to equal the primary screen's bounds.
        Assert.Equal(screen, all.Select(m => m.Bounds).Aggregate(Rectangle.Union));
        Assert.All(all, m => Assert.NotEqual(0, m.Handle));
    }

    [Fact]
    public void Region_and_capture_refuse_an_empty_area()
    {
        // Zero width and negative height are both refused, as is a capture of an empty rectangle.
        Assert.Throws<ArgumentException>(() => CaptureTarget.Region(10, 10, 0, 50));
        Assert.Throws<ArgumentException>(() => CaptureTarget.Region(10, 10, 50, -1));
        Assert.Throws<ArgumentException>(() => Screenshot.Capture(new Rectangle(10, 10, 0, 0), false, EngineKind.Gdi, out _));
    }

    /// <summary>Header, rows of their own colour and a mark each, footer; 40 px per wheel notch.</summary>
    sealed class Page : Control
    {
        /// <summary>
        /// The view shows H − Hdr − Ftr = 190 px of the 1200 px body, so Offset runs from 0 to
        /// 1010.
        /// </summary>
        public const int W = 320, H = 240, Hdr = 30, Ftr = 20, RowH = 20, Total = 1200;
        public int Offset;
        public Page() { DoubleBuffered = true; Size = new Size(W, H); }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // One notch is a Delta of 120, moving 40 px; a notch down (−120) adds 40, clamped to
            // 0..1010.
            Offset = Math.Max(0, Math.Min(Offset - e.Delta / 120 * 40, Total - (H - Hdr - Ftr)));
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e) => Draw(e.Graphics, H, Offset);

        /// <summary>
        /// Used both by the control (viewH = H) and by the test to build the whole page at once
        /// (viewH = full height, offset 0).
        /// </summary>
        public static void Draw(Graphics g, int viewH, int offset)
        {
            g.Clear(Color.White);
            // The clip keeps rows out of the header and footer drawn after it.
            g.SetClip(new Rectangle(0, Hdr, W, viewH - Hdr - Ftr));
            // From the first row the offset reaches, until the bottom of the view or of the body.
            // At offset 40, row 2 is drawn at y = 30 + 40 − 40 = 30.
            for (int row = offset / RowH; row * RowH < Math.Min(offset + viewH, Total); row++)
            {
                int y = Hdr + row * RowH - offset;
                // 53 shares no factor with 256, so rows 0 to 59 each get a different red
                // component; the black mark at row × 37 % 240 also moves from row to row.
                using var b = new SolidBrush(Color.FromArgb(row * 53 % 256, row * 97 % 256, 80 + row * 31 % 170));
                g.FillRectangle(b, 0, y, W, RowH - 2);
                g.FillRectangle(Brushes.Black, row * 37 % (W - 80), y + 4, 30, 10);
            }
            g.ResetClip();
            g.FillRectangle(Brushes.SteelBlue, 0, 0, W, Hdr);
            g.FillRectangle(Brushes.DimGray, 0, viewH - Ftr, W, Ftr);
        }
    }

    /// <summary>Runs ScrollCapture on a worker while this thread pumps, as the app does.</summary>
    static ScrollResult Scroll(Rectangle area)
    {
        // GetResult rethrows a failure of the task unwrapped.
        var t = Task.Run(() => ScrollCapture.Run(area));
        while (!t.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); }
        return t.GetAwaiter().GetResult();
    }

    [Fact]
    public void Scroll_capture_returns_the_whole_page_with_header_and_footer_once_and_restores_the_pointer()
    {
        var page = new Page();
        using var f = Show(new Rectangle(300, 120, Page.W, Page.H), "page", page);
        // The pointer starts outside the page and must be back here when the capture ends.
        Cursor.Position = new Point(50, 50);
        var res = Scroll(page.RectangleToScreen(page.ClientRectangle));
        Assert.Equal(new Point(50, 50), Cursor.Position);
        Assert.Equal("reached the end", res.Reason);
        Assert.True(res.Pages > 5, $"{res.Pages} pages");

        // 30 + 1200 + 20 = 1250 px high: the header once on top, every row in order, the footer
        // once at the bottom.
        using var expected = new Bitmap(Page.W, Page.Hdr + Page.Total + Page.Ftr, PixelFormat.Format32bppRgb);
        using (var g = Graphics.FromImage(expected)) Page.Draw(g, expected.Height, 0);
        Assert.Equal(expected.Size, res.Image.Size);
        for (int y = 0; y < expected.Height; y++)
            for (int x = 0; x < Page.W; x += 3)
                Assert.True(Rgb(expected.GetPixel(x, y)) == Rgb(res.Image.GetPixel(x, y)), $"pixel {x},{y}");
        res.Image.Dispose();
    }

    [Fact]
    public void Scroll_over_a_window_that_does_not_scroll_ends_after_one_page()
    {
        // The quarter form ignores the wheel, so the second page matches the first.
        using var f = Show(new Rectangle(300, 120, 320, 240), "still");
        var res = Scroll(new Rectangle(300, 120, 320, 240));
        Assert.Equal("reached the end", res.Reason);
        Assert.Equal(1, res.Pages);
        Assert.Equal(new Size(320, 240), res.Image.Size);
        res.Image.Dispose();
    }

    [Fact]
    public void TopLevel_lists_windows_front_to_back_and_At_finds_the_front_one()
    {
        using var back = Show(new Rectangle(100, 100, 300, 200), "finder back");
        using var front = Show(new Rectangle(300, 200, 300, 200), "finder front");
        // Only this test's two forms, found by their bounds.
        var mine = WindowFinder.TopLevel().Where(w => w.Bounds == front.Bounds || w.Bounds == back.Bounds).ToList();
        // The form shown last is listed first.
        Assert.Equal(new[] { front.Bounds, back.Bounds }, mine.Select(w => w.Bounds));

        // Back covers 100..400 × 100..300 and front 300..600 × 200..400, so (350, 250) lies in
        // both.
        var overlap = new Point(350, 250);
        Assert.Equal(front.Bounds, WindowFinder.At(overlap)?.Bounds);
        Assert.Equal(back.Bounds, WindowFinder.At(new Point(150, 150))?.Bounds);
        // A window can ask what lies below itself.
        Assert.Equal(back.Bounds, WindowFinder.At(overlap, front.Handle)?.Bounds);

        // Reordering the forms changes which one At reports at the overlap.
        back.BringToFront();
        Pump(200);
        Assert.Equal(back.Bounds, WindowFinder.At(overlap)?.Bounds);
        // A hidden window drops out of TopLevel.
        back.Hide();
        Pump(200);
        Assert.DoesNotContain(WindowFinder.TopLevel(), w => w.Bounds == back.Bounds);
    }

    [DllImport("user32.dll")] static extern bool RegisterHotKey(nint h, int id, uint mod, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(nint h, int id);
    [DllImport("libX11.so.6")] static extern nint XOpenDisplay(nint name);
    [DllImport("libX11.so.6")] static extern byte XKeysymToKeycode(nint d, nint keysym);
    [DllImport("libX11.so.6")] static extern int XSync(nint d, bool discard);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(nint d);
    [DllImport("libXtst.so.6")] static extern int XTestFakeKeyEvent(nint d, uint keycode, bool press, nint delay);

    sealed class HotkeyForm : Form
    {
        /// <summary>
        /// The ids of WM_HOTKEY messages, in the order they arrived.
        /// </summary>
        public readonly List<int> Hotkeys = new();
        protected override void WndProc(ref Message m)
        {
            // 0x0312 is WM_HOTKEY; its wParam carries the id given to RegisterHotKey.
            if (m.Msg == 0x0312) Hotkeys.Add((int)m.WParam);
            base.WndProc(ref m);
        }
    }

    /// <summary>Ctrl+Shift+K pressed and released through XTest, as a user types it.</summary>
    static void PressCtrlShiftK()
    {
        // Display 0 means the one named by the DISPLAY environment variable.
        var d = XOpenDisplay(0);
        var keys = new[] { 0xffe3, 0xffe1, 'k' }.Select(k => (uint)XKeysymToKeycode(d, k)).ToArray();   // Control_L, Shift_L, k
        foreach (var k in keys) XTestFakeKeyEvent(d, k, true, 0);
        // Released in reverse order, so k goes up before Shift and Control.
        foreach (var k in keys.Reverse()) XTestFakeKeyEvent(d, k, false, 0);
        // Sends the fake events to the server before the connection is closed.
        XSync(d, false);
        XCloseDisplay(d);
        // Pumps so the resulting WM_HOTKEY reaches WndProc.
        Pump(400);
    }

    [Fact]
    public void A_registered_hotkey_brings_WM_HOTKEY_with_its_id_until_it_is_unregistered()
    {
        using var f = new HotkeyForm { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(50, 50, 200, 100), ShowInTaskbar = false };
        f.Show();
        Pump(300);
        const uint ctrlShift = 0x0002 | 0x0004 | 0x4000;   // MOD_CONTROL | MOD_SHIFT | MOD_NOREPEAT
        Assert.True(RegisterHotKey(f.Handle, 7, ctrlShift, 'K'));
        try
        {
            // The same combination cannot be registered twice, even under another id.
            Assert.False(RegisterHotKey(f.Handle, 8, ctrlShift, 'K'));
            PressCtrlShiftK();
            // One press brings exactly one message, carrying id 7.
            Assert.Equal(new[] { 7 }, f.Hotkeys);
        }
        finally { Assert.True(UnregisterHotKey(f.Handle, 7)); }
        PressCtrlShiftK();
        // After unregistering, the same keys bring nothing new.
        Assert.Equal(new[] { 7 }, f.Hotkeys);
    }
}
