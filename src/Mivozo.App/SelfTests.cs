/*
 * Runs self-checks of the app's scroll capture, selection overlay, editor, OCR, main capture flow
 * and updater, and Run adds up each test's failure count into the exit code. The tests drive real
 * windows. The UI thread keeps the WinForms message loop going through Pump or DoEvents loops.
 * Synthetic mouse and keyboard input comes from background tasks, because SelectionOverlay.Pick,
 * MainForm.RunCapture and ScrollCapture.Run block their caller. The scroll test renders one page
 * twice through DrawPage: live through ScrollSim, and as a single tall reference bitmap that is
 * diffed against the stitched capture. Tests that switch off
 * SelectionOverlay.ExcludeFromCaptureEnabled or touch settings restore them in finally blocks, and
 * each UI test saves a screenshot into the output directory.
 */
using Mivozo.Core;
using Mivozo.Core.Ocr;

namespace Mivozo.App;

/// <summary>
/// Headless UI + engine checks. Generates a scrolling test page, captures it
/// through ScrollSim, and diffs the result against a reference rendering of
/// the same page.
/// </summary>
internal static class SelfTests
{
    /// <summary>
    /// RowH is the row pitch, Hdr and Ftr are the sticky band heights, and Total is the page body
    /// height in pixels. The full reference page is therefore 6000 + 44 + 32 = 6076 pixels tall.
    /// </summary>
    const int RowH = 28, Hdr = 44, Ftr = 32, Total = 6000;
    /// <summary>
    /// With these sizes the scrolling body visible between the bands is 520 - 44 - 32 = 444 pixels
    /// tall.
    /// </summary>
    const int ViewW = 640, ViewH = 520;

    /// <summary>
    /// A window we own, moved by synthetic scroll — stand-in for a browser.
    /// </summary>
    sealed class ScrollSim : Control
    {
        /// <summary>
        /// Scroll position in page-body pixels. OnPaint reads it and only OnMouseWheel changes it.
        /// </summary>
        public int Offset;
        public ScrollSim()
        {
            DoubleBuffered = true;
            Size = new Size(ViewW, ViewH);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // One wheel notch (Delta 120) scrolls 60 pixels, and integer division makes any
            // smaller delta scroll nothing. The upper bound is 6000 - 520 + 44 + 32 = 5556, which
            // is Total minus the 444-pixel body, so at the end the last row sits at the bottom of
            // the body.
            Offset = Math.Clamp(Offset - (e.Delta / 120) * 60, 0, Total - ViewH + Hdr + Ftr);
            Invalidate();
        }

        /// <summary>
        /// Paints with the same DrawPage the reference uses, so a stitch that is exactly right
        /// reproduces the reference pixel for pixel.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) => DrawPage(e.Graphics, ViewH, Offset, Total);
    }

    /// <summary>
    /// "all" runs every test except the update test, which runs only when named explicitly. The
    /// optional args[0] sets the output directory, and the return value is the number of failed
    /// checks.
    /// </summary>
    public static int Run(string which, string[] args)
    {
        var dir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "mivozo-selftest");
        Directory.CreateDirectory(dir);
        int fails = 0;
        if (which is "scroll" or "all") fails += Scroll(dir);
        if (which is "overlay" or "all") fails += Overlay(dir);
        // Both editor tests count under the single "editor" name.
        if (which is "editor" or "all") fails += Editor(dir) + EditorSelect(dir);
        if (which is "main" or "all") fails += MainFlow(dir);
        if (which is "ocr" or "all") fails += Ocr(dir);
        // Excluded from "all" because UpdateUi downloads, applies and restarts the process.
        if (which == "update") fails += UpdateUi(dir);
        Console.WriteLine(fails == 0 ? "ALL PASSED" : $"{fails} FAILED");
        return fails;
    }

    // ── scroll page + reference ───────────────────────────────────────────
    /// <summary>Sticky header and footer around numbered, coloured rows.</summary>
    static void DrawPage(Graphics g, int viewH, int offset, int total)
    {
        g.Clear(Color.White);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // Confines rows to the area between the bands. The bands are painted after ResetClip, so
        // they always lie on top.
        var body = new Rectangle(0, Hdr, ViewW, viewH - Hdr - Ftr);
        g.SetClip(body);
        using var font = new Font("Consolas", 12f);
        // Starts one row above the first visible row so a partly scrolled-off row is still drawn,
        // and stops once a row's top passes the visible body or the page end. Example: offset 100
        // starts at row 2 and ends at row 19, since 19 * 28 = 532 < 544. For the reference (viewH
        // 6076, offset 0) it draws rows 0 to 214.
        for (int row = Math.Max(0, offset / RowH - 1); row * RowH < offset + body.Height && row * RowH < total; row++)
        {
            int y = Hdr + row * RowH - offset;
            // The colour is derived from the row number, so neighbouring rows differ. Each channel
            // stays in range: the maxima are 239, 239 and 249.
            using var swatch = new SolidBrush(Color.FromArgb(40 + row * 53 % 200, 60 + row * 97 % 180, 80 + row * 31 % 170));
            g.FillRectangle(swatch, 0, y, 14, 26);
            // The repeated letter (row % 26), its run length (6 to 22) and the trailing number all
            // vary per row, so a stitch that skips or repeats rows shows up as pixel differences.
            // Row 0 renders as "Row 0000  aaaaaa  #0".
            g.DrawString($"Row {row:0000}  {new string((char)('a' + row % 26), 6 + row % 17)}  #{row * 7919 % 10007}",
                font, Brushes.Black, 24f, y + 4);
        }
        g.ResetClip();
        g.FillRectangle(Brushes.SteelBlue, 0, 0, ViewW, Hdr);
        g.DrawString("HEADER (sticky)", font, Brushes.White, 10f, 12f);
        // The footer is placed from viewH, so in the 6076-tall reference it lands at the very
        // bottom, where a full-page capture ends with the sticky footer.
        g.FillRectangle(Brushes.DimGray, 0, viewH - Ftr, ViewW, Ftr);
        g.DrawString("FOOTER (sticky)", font, Brushes.White, 10f, viewH - Ftr + 8);
    }

    static int Scroll(string dir)
    {
        // A borderless, topmost form at a fixed position, so the capture area is known on screen
        // and nothing covers it.
        using var host = new Form
        {
            FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
            Location = new Point(300, 120), TopMost = true, ClientSize = new Size(ViewW, ViewH),
        };
        var sim = new ScrollSim { Dock = DockStyle.Fill };
        host.Controls.Add(sim);
        host.Show();
        // Lets the form appear and paint before its screen rectangle is captured.
        Pump(600);

        // ScrollCapture works in screen coordinates, so the control's client rectangle is
        // converted.
        var area = sim.RectangleToScreen(sim.ClientRectangle);
        ScrollResult? res = null;
        Exception? err = null;
        // ScrollCapture.Run executes on a pool thread while the UI thread keeps pumping, which
        // lets ScrollSim handle wheel messages and repaint. The engine comes from the ZAC_ENGINE
        // variable, defaulting to "Auto". Enum.Parse throws on an unknown name, and that exception
        // is caught into err like any capture failure.
        var t = Task.Run(() =>
        {
            try
            {
                res = ScrollCapture.Run(area, new ScrollOptions(
                    Engine: Enum.Parse<EngineKind>(Environment.GetEnvironmentVariable("ZAC_ENGINE") ?? "Auto")));
            }
            catch (Exception e) { err = e; }
        });
        // Pumps messages until the capture task ends. A plain Wait here would stop ScrollSim from
        // ever scrolling.
        while (!t.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); }
        if (err != null)
        {
            Console.WriteLine("scroll: EXCEPTION " + err);
            return 1;
        }

        // The reference is the whole page drawn at offset 0 in one 640x6076 bitmap, using the same
        // pixel format that Compare locks.
        using var expected = new Bitmap(ViewW, Total + Hdr + Ftr, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        using (var g = Graphics.FromImage(expected))
            DrawPage(g, expected.Height, 0, Total);
        // The stitched result is saved before comparing, so a failed run still leaves the image
        // for inspection.
        Screenshot.SaveBitmap(res!.Image, Path.Combine(dir, "scroll_result.png"));
        var identical = Compare(res.Image, expected, out var diffPx);
        // Passing needs the exact height and more than 99.9% identical pixels. Compare already
        // counts a height mismatch as extra differing rows.
        var ok = res.Image.Height == expected.Height && identical > 0.999;
        Console.WriteLine($"scroll: pages={res.Pages} reason='{res.Reason}' result={res.Image.Width}x{res.Image.Height} expected={expected.Width}x{expected.Height} identical={identical:P3} diffPx={diffPx} => {(ok ? "PASS" : "FAIL")}");
        return ok ? 0 : 1;
    }

    /// <summary>Share of identical RGB pixels; extra rows of the taller image count as different.</summary>
    static double Compare(Bitmap a, Bitmap b, out long diff)
    {
        diff = 0;
        // Images of different widths score zero identical pixels.
        if (a.Width != b.Width) return 0;
        // Pixels are compared only over the rows both images share. The surplus rows are added as
        // differences at the end.
        int h = Math.Min(a.Height, b.Height);
        var rect = new Rectangle(0, 0, a.Width, h);
        // Both bitmaps are locked as 32bppRgb, 4 bytes per pixel in B, G, R, unused order. Only
        // the first three bytes of each pixel are compared.
        var da = a.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        var db = b.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        try
        {
            var rowA = new byte[a.Width * 4];
            var rowB = new byte[a.Width * 4];
            for (int y = 0; y < h; y++)
            {
                // Each row is addressed through Stride rather than Width * 4, because a bitmap row
                // may carry padding.
                System.Runtime.InteropServices.Marshal.Copy(da.Scan0 + y * da.Stride, rowA, 0, rowA.Length);
                System.Runtime.InteropServices.Marshal.Copy(db.Scan0 + y * db.Stride, rowB, 0, rowB.Length);
                for (int x = 0; x < rowA.Length; x += 4)
                    if (rowA[x] != rowB[x] || rowA[x + 1] != rowB[x + 1] || rowA[x + 2] != rowB[x + 2]) diff++;
            }
        }
        finally
        {
            a.UnlockBits(da);
            b.UnlockBits(db);
        }
        // The denominator uses the taller height so the missing rows count against the score.
        long all = (long)a.Width * Math.Max(a.Height, b.Height);
        // Example: 640x100 against 640x110 with 20 differing pixels gives 1 - (20 + 6400) / 70400,
        // about 0.909.
        return 1d - (double)(diff + (long)a.Width * Math.Abs(a.Height - b.Height)) / all;
    }

    // ── editor + rendering ────────────────────────────────────────────────
    static int Editor(string dir)
    {
        int fails = 0;
        // The top-left 900x560 of the screen is the base. The editor gets a clone, so baseShot
        // remains an independent copy for the before/after comparison.
        using var baseShot = Screenshot.Capture(new Rectangle(0, 0, 900, 560), false, EngineKind.Auto, out _);
        var f = new EditorForm((Bitmap)baseShot.Clone(), "selftest");
        f.Show();
        Pump(500);

        // Every tool, each on its own visually distinct area.
        var red = Color.FromArgb(235, 40, 40);
        // Each tool is placed at its own coordinates. The pixelated rectangle is later required to
        // change, and the area 700,450 150x80 lies outside every annotation's given coordinates,
        // so it must stay identical.
        f.AddAnnotation(new PixelateAnn(new Rectangle(40, 60, 300, 90), 12));
        f.AddAnnotation(new ShapeAnn(ShapeKind.Rectangle, new Point(380, 60), new Point(640, 160), red, 4));
        f.AddAnnotation(new ShapeAnn(ShapeKind.Ellipse, new Point(660, 60), new Point(860, 160), Color.DodgerBlue, 4));
        f.AddAnnotation(new ShapeAnn(ShapeKind.Arrow, new Point(120, 400), new Point(380, 240), Color.OrangeRed, 5));
        f.AddAnnotation(new ShapeAnn(ShapeKind.Line, new Point(420, 300), new Point(700, 330), Color.Purple, 3));
        f.AddAnnotation(new StrokeAnn(new List<Point> { new(420, 400), new(470, 380), new(520, 420), new(570, 385), new(620, 410) }, Color.LimeGreen, 5));
        f.AddAnnotation(new StrokeAnn(new List<Point> { new(60, 200), new(330, 200) }, Color.Yellow, 6, Highlighter: true));
        f.AddAnnotation(new TextAnn(new Point(400, 180), "Mivozo editor", red, 28));
        // NextStep is called once per marker, so the two markers receive successive step numbers.
        f.AddAnnotation(new StepAnn(new Point(60, 470), f.NextStep(), red));
        f.AddAnnotation(new StepAnn(new Point(110, 470), f.NextStep(), red));
        Pump(300);

        // Render composes the base image and annotations into a new bitmap, which is disposed once
        // both region checks are done.
        using (var rendered = f.Render())
        {
            // RegionEquals throws if the region falls outside either bitmap. Both regions lie
            // within 900x560.
            var changed = !RegionEquals(baseShot, rendered, new Rectangle(40, 60, 300, 90));
            var untouched = RegionEquals(baseShot, rendered, new Rectangle(700, 450, 150, 80));
            var ok = changed && untouched;
            Console.WriteLine($"editor render: annotated-region-changed={changed} untouched-region-identical={untouched} => {(ok ? "PASS" : "FAIL")}");
            fails += ok ? 0 : 1;
        }

        // Crop + undo.
        var w0 = f.BaseImage.Width;
        var h0 = f.BaseImage.Height;
        // Cropping to 500x300 must resize BaseImage, and Undo must bring back the original size.
        f.ApplyCrop(new Rectangle(100, 50, 500, 300));
        var cropOk = f.BaseImage.Width == 500 && f.BaseImage.Height == 300;
        f.Undo();
        var undoOk = f.BaseImage.Width == w0 && f.BaseImage.Height == h0;
        // Redo followed by another Undo also exercises redo. It ends uncropped, with the
        // annotations still in place.
        f.Redo();
        Pump(100);
        f.Undo(); // leave net state = committed annotations
        Console.WriteLine($"editor crop/undo: cropped={cropOk} undo-restores={undoOk} => {((cropOk && undoOk) ? "PASS" : "FAIL")}");
        fails += (cropOk && undoOk) ? 0 : 1;

        // Save path works.
        f.SaveTo(Path.Combine(dir, "editor_output.png"));

        // Brings the editor to the front and lets it repaint before a GDI screen grab of its
        // bounds, clipped to the screen.
        f.Activate();
        Pump(700);
        using (var ui = Screenshot.Capture(
            Rectangle.Intersect(f.Bounds, CaptureTarget.FullScreen()), false, EngineKind.Gdi, out _))
            Screenshot.SaveBitmap(ui, Path.Combine(dir, "editor_ui.png"));
        f.Close();
        return fails;
    }

    /// <summary>
    /// Select tool: click-hit-tests the top annotation, a drag moves it by the
    /// drag delta, Delete removes it, Ctrl+Z restores it, and the tool
    /// shortcuts (B/V) switch tools.
    /// </summary>
    static int EditorSelect(string dir)
    {
        int fails = 0;
        // A flat single-colour image, so only annotations contribute to what the select tool can
        // hit.
        using var img = new Bitmap(800, 500);
        using (var g = Graphics.FromImage(img)) g.Clear(Color.FromArgb(235, 235, 240));
        var f = new EditorForm(img, "select test");
        f.Show();
        f.Activate();
        Pump(700);

        var original = new ShapeAnn(ShapeKind.Rectangle, new Point(100, 100), new Point(300, 200), Color.Red, 4);
        // Added after the rectangle, so the step marker is index 1 and the rectangle index 0.
        var topStep = new StepAnn(new Point(500, 300), 1, Color.Blue);
        f.AddAnnotation(original);
        f.AddAnnotation(topStep);

        f.SetTool(Tool.Select);
        Pump(300);

        // Press inside the rectangle away from its border, drag 60,40.
        var press = f.ImageToScreen(new Point(100, 150)); // left edge interior
        var to = new Point(press.X + 60, press.Y + 40);
        Drag(press.X, press.Y, to.X, to.Y, 10);
        Pump(200);

        // Index 0 is the rectangle, the first annotation added.
        var moved = f.SelectedIndex == 0;
        var ann = f.Annotations[0] as ShapeAnn;
        // The expected corners are the originals shifted by the 60,40 screen drag: (100,100) to
        // (160,140) and (300,200) to (360,240). That only holds when the editor shows the image at
        // 1:1.
        var delta = ann != null && ann.A == new Point(160, 140) && ann.B == new Point(360, 240);
        Console.WriteLine($"editor select + drag-move: selected={f.SelectedIndex} A={ann?.A} B={ann?.B} expected (160,140)-(360,240) => {(moved && delta ? "PASS" : "FAIL")}");
        fails += (moved && delta) ? 0 : 1;

        // Delete the selected item, then undo the deletion. The drag above
        // grabbed whatever was on top (the drawn step marker may be selected).
        var n0 = f.Annotations.Count;
        // SendKeys goes to the foreground window, so the editor is re-activated before the keys
        // are sent.
        f.Activate();
        Pump(100);
        // Delete must remove the selected annotation and Ctrl+Z (^z) must bring it back, so the
        // count goes from n0 to n0 - 1 and back to n0.
        SendKeys.SendWait("{DELETE}");
        Pump(150);
        var deleted = f.Annotations.Count == n0 - 1;
        SendKeys.SendWait("^z");
        Pump(150);
        var restored = f.Annotations.Count == n0;
        fails += Report("editor delete + undo", deleted && restored,
            $"count {n0} -> {n0 - (deleted ? 1 : 0)} -> {f.Annotations.Count}");

        // Tool shortcuts: B selects Blur, V returns to Select.
        SendKeys.SendWait("b");
        Pump(80);
        var blur = f.CurrentTool == Tool.Blur;
        SendKeys.SendWait("v");
        Pump(80);
        var back = f.CurrentTool == Tool.Select;
        fails += Report("editor tool shortcuts (B, V)", blur && back, $"blur={blur} select={back}");

        // Capture the select-mode screenshot.
        f.SetTool(Tool.Arrow);
        Pump(100);
        using (var ui = Screenshot.Capture(
            Rectangle.Intersect(f.Bounds, CaptureTarget.FullScreen()), false, EngineKind.Gdi, out _))
            Screenshot.SaveBitmap(ui, Path.Combine(dir, "editor_ui2.png"));
        f.Close();
        return fails;
    }

    /// <summary>
    /// Samples every second pixel in both directions, a quarter of the region, and masks off alpha
    /// so only RGB is compared. The first mismatch returns false.
    /// </summary>
    static bool RegionEquals(Bitmap a, Bitmap b, Rectangle r)
    {
        for (int y = r.Top; y < r.Bottom; y += 2)
            for (int x = r.Left; x < r.Right; x += 2)
                if ((a.GetPixel(x, y).ToArgb() & 0xFFFFFF) != (b.GetPixel(x, y).ToArgb() & 0xFFFFFF)) return false;
        return true;
    }

    // ── synthetic input ───────────────────────────────────────────────────
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool SetCursorPos(int x, int y);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern void mouse_event(uint flags, int dx, int dy, uint data, nint extra);
    /// <summary>
    /// Win32 mouse_event flags for left button down (2) and up (4). No move flag is passed, so the
    /// event acts at the current cursor position.
    /// </summary>
    const uint Down = 2, Up = 4;

    /// <summary>
    /// Runs the UI thread's message loop for about ms milliseconds, letting forms paint and handle
    /// queued input while a test waits.
    /// </summary>
    static void Pump(int ms)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
    }

    /// <summary>A line of text (one run of one font) for the OCR test sample.</summary>
    static readonly (string Text, string Font, float Size, Color Color)[] OcrSample =
    {
        ("Hello Mivozo OCR 2026", "Segoe UI", 16, Color.Black),
        ("สวัสดีครับ ทดสอบภาษาไทย", "Leelawadee UI", 16, Color.Black),
        ("ราคา 1,250 บาท (รวม VAT)", "Tahoma", 10, Color.FromArgb(40, 40, 40)),
        ("White on dark: Settings", "Segoe UI", 12, Color.White),
    };

    /// <summary>A clean, flat, mixed Latin + Thai-script screenshot.</summary>
    internal static Bitmap OcrSampleImage()
    {
        // 900x300 is large enough to hold all four sample lines at the y positions given below.
        var bmp = new Bitmap(900, 300);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            // The band covers y 200 to 300, so the white fourth line drawn at y 230 lies on the
            // dark background.
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // A dark band behind the last line.
            using (var band = new SolidBrush(Color.FromArgb(30, 60, 90)))
                g.FillRectangle(band, 0, 200, 900, 100);
            // One y position per OcrSample entry. The loop indexes both arrays together, so they
            // must stay the same length.
            int[] ys = { 20, 70, 130, 230 };
            for (int i = 0; i < OcrSample.Length; i++)
            {
                var (text, font, size, color) = OcrSample[i];
                using var f = new Font(font, size);
                using var b = new SolidBrush(color);
                g.DrawString(text, f, b, 20, ys[i]);
            }
        }
        return bmp;
    }

    /// <summary>
    /// OCR regression gate. Renders a known Latin + Thai-script screenshot,
    /// downloads the model if it is not installed, and asserts exact text on
    /// every requested device.
    /// </summary>
    static int Ocr(string dir)
    {
        int fails = 0;
        // UTF-8 console output keeps the Thai-script text readable in the printed results.
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        using var img = OcrSampleImage();
        Screenshot.SaveBitmap(img, Path.Combine(dir, "ocr_input.png"));
        // The expected text is the sample lines joined with "\n". The recognizer's output has "\r"
        // removed before the exact match.
        var expected = string.Join("\n", OcrSample.Select(s => s.Text));
        var models = OcrService.Models;
        if (!models.IsInstalled)
        {
            Console.WriteLine("ocr: downloading model…");
            // Blocks until the model download finishes. A failed download throws out of Ocr.
            models.DownloadAsync().GetAwaiter().GetResult();
        }
        // Each device is requested in turn. The device that actually ran is read from the result,
        // and an exception fails only that device's check.
        var devices = new[]
        {
            OcrDevice.Auto, OcrDevice.Gpu,
            OcrDevice.Npu, OcrDevice.Cpu,
        };
        foreach (var dev in devices)
        {
            try
            {
                // A fresh engine per device, so the first Recognize call on each is timed as the
                // cold run.
                using var engine = new PaddleOcrEngine(models, dev);
                // Cold: first call builds the InferenceSession.
                var cold = engine.Recognize(img).Elapsed;
                // Also run a partial crop of the same image.
                using (var part = img.Clone(new Rectangle(0, 0, 700, 180), img.PixelFormat))
                    engine.Recognize(part);
                var result = engine.Recognize(img);
                var text = result.Text.Replace("\r", "");
                bool ok = text == expected;
                // On failure the detail string prints the received text next to the expected text.
                fails += Report($"ocr paddle requested={dev}", ok,
                    $"ran on {result.Device}, cold {cold.TotalMilliseconds:F0} ms, warm {result.Elapsed.TotalMilliseconds:F0} ms, lines={result.Lines.Count}"
                    + (ok ? "" : $"\n--- got:\n{text}\n--- expected:\n{expected}"));
            }
            catch (Exception e)
            {
                fails += Report($"ocr paddle requested={dev}", false, e.Message);
            }
        }

        // Tight crop of just the Thai line: the detector must still find it.
        using (var engine = new PaddleOcrEngine(models, OcrDevice.Auto))
        using (var tight = img.Clone(new Rectangle(18, 68, 120, 30), img.PixelFormat))
        {
            var got = engine.Recognize(tight).Text;
            fails += Report("ocr tight crop", got.StartsWith("สวัสดี"), $"got '{got}'");
        }

        // Runs only where the Windows OCR engine reports itself available, and checks only that
        // the English line is contained in the output.
        if (WindowsOcrEngine.IsAvailable)
        {
            using var win = new WindowsOcrEngine();
            var result = win.Recognize(img);
            fails += Report("ocr windows (english line)", result.Text.Contains("Hello Mivozo OCR 2026"),
                $"{win.Name}, {result.Elapsed.TotalMilliseconds:F0} ms, first line '{result.Text.Split('\n')[0].Trim()}'");
        }

        fails += OcrUi(dir, img);
        return fails;
    }

    /// <summary>Waits for the latest OCR result window to carry a result.</summary>
    static OcrResultForm? WaitOcrForm(int ms = 20_000)
    {
        // Polls the most recently opened OcrResultForm until its Result is set, pumping messages
        // between checks. After a hit it pumps another 300 ms so the window paints.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            Application.DoEvents();
            var form = Application.OpenForms.OfType<OcrResultForm>().LastOrDefault();
            if (form?.Result != null) { Pump(300); return form; }
            Thread.Sleep(20);
        }
        // On timeout it still returns the last OcrResultForm, which may have no Result or be null.
        // Callers treat both cases as empty text.
        return Application.OpenForms.OfType<OcrResultForm>().LastOrDefault();
    }

    /// <summary>
    /// End-to-end: drag a region, press T, the OCR result window appears
    /// with the region's exact text and is also on the clipboard. Then the same
    /// through the editor's Grab Text tool.
    /// </summary>
    static int OcrUi(string dir, Bitmap img)
    {
        int fails = 0;
        // The overlay must remain visible to screen capture during this test. The finally block
        // turns exclusion back on.
        SelectionOverlay.ExcludeFromCaptureEnabled = false;
        var settings = Settings.Current;
        // The capture mode is remembered and written back and saved in the finally block.
        var savedMode = settings.Mode;
        Form? backdrop = null;
        MainForm? main = null;
        try
        {
            // Shows the sample image at screen position 200,200 on top of everything, so image
            // coordinates map to the screen with a +200 offset.
            backdrop = new Form
            {
                FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
                Location = new Point(200, 200), ClientSize = img.Size, TopMost = true,
                BackgroundImage = img, ShowInTaskbar = false,
            };
            backdrop.Show();
            Pump(500);
            main = new MainForm();
            Pump(300);
            // Clears the clipboard so leftover text cannot satisfy the clipboard check. Clipboard
            // errors are ignored.
            try { Clipboard.Clear(); } catch { }
            // RunCapture blocks the UI thread, so the input is driven from a pool thread. It waits
            // 2 s for the overlay, drags around the second line (image y 70 is screen y 270),
            // waits for the Text button, then presses T.
            var t = Task.Run(() =>
            {
                Thread.Sleep(2000);
                Drag(212, 262, 560, 306); // Thai-line band: y 270-298
                WaitFor(() => SelectionOverlay.Current?.ButtonScreenRects().Any(b => b.Name == "Text") == true, 4000);
                SendKeys.SendWait("t");
            });
            main.RunCapture(CaptureMode.Text);
            t.Wait();
            var res = WaitOcrForm();
            var text = res?.Result?.Text.Trim() ?? "";
            var clip = "";
            try { clip = Clipboard.GetText(); } catch { }
            // The result window text and the clipboard must both equal the second sample line
            // exactly.
            fails += Report("ocr ui: overlay T -> result window",
                text == "สวัสดีครับ ทดสอบภาษาไทย" && clip.Trim() == text,
                $"device={res?.Result?.Device} text='{text}' clipboard={(Equals(clip.Trim(), text) ? "same" : $"'{clip}'")}");
            if (res != null)
            {
                using var shot = Screenshot.Capture(Rectangle.Intersect(res.Bounds, CaptureTarget.FullScreen()),
                    false, EngineKind.Gdi, out _);
                Screenshot.SaveBitmap(shot, Path.Combine(dir, "ocr_result_ui.png"));
                res.Close();
            }
        }
        catch (Exception e)
        {
            fails += Report("ocr ui: overlay", false, e.ToString());
        }
        finally
        {
            SelectionOverlay.ExcludeFromCaptureEnabled = true;
            backdrop?.Close();
            main?.Close();
            settings.Mode = savedMode;
            settings.Save();
        }

        // Editor path: switch to Grab Text, grab a region.
        var ed = new EditorForm((Bitmap)img.Clone(), "ocr test");
        try
        {
            ed.Show();
            ed.Activate();
            Pump(700);
            ed.SetTool(Tool.Ocr);
            Pump(150);
            var toolOk = ed.CurrentTool == Tool.Ocr;
            ed.GrabText(Rectangle.FromLTRB(12, 122, 320, 160));
            var res = WaitOcrForm();
            var text = res?.Result?.Text.Trim() ?? "";
            fails += Report("ocr ui: editor Grab Text drag", toolOk && text == "ราคา 1,250 บาท (รวม VAT)",
                $"tool={toolOk} text='{text}'");
            using (var shot = Screenshot.Capture(Rectangle.Intersect(ed.Bounds, CaptureTarget.FullScreen()),
                false, EngineKind.Gdi, out _))
                Screenshot.SaveBitmap(shot, Path.Combine(dir, "ocr_editor_ui.png"));
            res?.Close();
        }
        catch (Exception e)
        {
            fails += Report("ocr ui: editor", false, e.ToString());
        }
        finally { ed.Close(); }
        return fails;
    }

    /// <summary>Structured check + exit code (0/1) for the headless script.</summary>
    static int Report(string name, bool ok, string detail)
    {
        // Prints one result line per check and returns 1 on failure, so callers can add the value
        // straight onto their counters.
        Console.WriteLine($"{name}: {detail} => {(ok ? "PASS" : "FAIL")}");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// The sleeps after each cursor move and button event give the target window time to process
    /// the input before the next event.
    /// </summary>
    static void Move(int x, int y) { SetCursorPos(x, y); Thread.Sleep(40); }
    static void Press() { mouse_event(Down, 0, 0, 0, 0); Thread.Sleep(60); }
    static void Release() { mouse_event(Up, 0, 0, 0, 0); Thread.Sleep(80); }
    static void Click(int x, int y) { Move(x, y); Thread.Sleep(80); Press(); Release(); }

    /// <summary>Move, THEN press: WM_LBUTTONDOWN arrives at the cursor position.</summary>
    static void Drag(int x0, int y0, int x1, int y1, int steps = 10)
    {
        // The cursor is moved and allowed to settle before pressing, because mouse_event acts at
        // the current cursor position.
        Move(x0, y0); Thread.Sleep(120);
        Press();
        for (int i = 1; i <= steps; i++)
        {
            // Intermediate points are linearly interpolated with integer division. For 300 to 800
            // in 10 steps that is 350, 400 and so on to 800, and the last step always lands
            // exactly on x1,y1.
            Move(x0 + (x1 - x0) * i / steps, y0 + (y1 - y0) * i / steps);
            Thread.Sleep(15);
        }
        Release();
    }

    /// <summary>
    /// Integer division rounds the centre down for odd sizes.
    /// </summary>
    static Point Center(Rectangle r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

    /// <summary>
    /// Polls every 30 ms without pumping messages. It is called only from the background driver
    /// tasks, never to wait on the UI thread.
    /// </summary>
    static bool WaitFor(Func<bool> cond, int ms = 4000)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms) { if (cond()) return true; Thread.Sleep(30); }
        return false;
    }

    /// <summary>
    /// Runs the overlay in a background thread and injects input once it's up,
    /// since Pick() itself blocks inside a message loop.
    /// </summary>
    static PickResult? RunOverlayWith(Action driver, CaptureMode mode = CaptureMode.AllInOne,
        bool cursor = true, int delay = 0)
    {
        // Live overlay tests capture the SCREEN after selecting, so our own
        // overlay form must be visible (unlike the real default, which hides it).
        // They also disable ExcludeFromCapture for their own duration.
        var t = Task.Run(() =>
        {
            // Gives the overlay time to appear before the driver starts sending input.
            Thread.Sleep(1300); // overlay + WGC warm start
            driver();
        });
        // Pick blocks on the calling thread until the overlay closes, and the driver's input is
        // what ends it. Waiting on the task afterwards rethrows any exception from the driver.
        var result = SelectionOverlay.Pick(mode, cursor, delay);
        t.Wait();
        return result;
    }

    /// <summary>
    /// Builds a rectangle from two corners: (300,300,800,600) gives 300,300 500x300.
    /// </summary>
    static Rectangle SelRect(int x0, int y0, int x1, int y1) => new(x0, y0, x1 - x0, y1 - y0);

    static int Overlay(string dir)
    {
        int fails = 0;
        // Every overlay scenario runs with capture exclusion off. The outer finally turns it back
        // on even if a scenario throws.
        SelectionOverlay.ExcludeFromCaptureEnabled = false;
        try
        {
        // ---- drag-resize + toolbar buttons + key shortcuts ---------------
        var names = "";
        var toolbarOk = false;
        // The first scenario drags a selection, records the toolbar button names, screenshots the
        // overlay, then presses I. It needs the Image, Video and Scroll buttons and an Image
        // action on exactly the dragged area.
        var r = RunOverlayWith(() =>
        {
            Drag(300, 300, 800, 600);
            if (WaitFor(() => SelectionOverlay.Current?.ButtonScreenRects().Count > 0))
            {
                names = string.Join(",", SelectionOverlay.Current!.ButtonScreenRects().Select(b => b.Name));
                toolbarOk = names.Contains("Image") && names.Contains("Video") && names.Contains("Scroll");
                Thread.Sleep(250);
                using var shot = Screenshot.Capture(CaptureTarget.FullScreen(), false, EngineKind.Gdi, out _);
                Screenshot.SaveBitmap(shot, Path.Combine(dir, "overlay_ui.png"));
            }
            SendKeys.SendWait("i"); // image mode via shortcut
        });
        fails += Report(
            "overlay drag + toolbar + key I",
            r is { Area: var a } && a == SelRect(300, 300, 800, 600)
                && r.Action == CaptureAction.Image && toolbarOk,
            $"area={r?.Area} action={r?.Action} buttons=[{names}]");

        r = RunOverlayWith(() =>
        {
            Drag(300, 300, 800, 600);            // create
            WaitFor(() => SelectionOverlay.Current?.ButtonScreenRects().Count > 0);
            // Dragging from the bottom-right corner to 900,650 must grow the selection to 600x350
            // while keeping its top-left fixed.
            Drag(800, 600, 900, 650);            // grab the bottom-right handle
            SendKeys.SendWait("{ENTER}");
        });
        fails += Report("overlay resize handle",
            r?.Area == SelRect(300, 300, 900, 650), $"area={r?.Area} expected 300,300 600x350");

        r = RunOverlayWith(() =>
        {
            Drag(300, 300, 800, 600);            // create
            WaitFor(() => SelectionOverlay.Current?.ButtonScreenRects().Count > 0);
            // A drag that starts inside the selection moves it by the drag delta (40,20), giving
            // 340,320 with its size unchanged.
            Drag(550, 450, 590, 470);            // inside the selection = move
            SendKeys.SendWait("{ENTER}");
        });
        fails += Report("overlay move selection",
            r?.Area == SelRect(340, 320, 840, 620), $"area={r?.Area} expected 340,320 500x300");

        r = RunOverlayWith(() =>
        {
            Drag(300, 300, 800, 600);
            WaitFor(() => SelectionOverlay.Current?.ButtonScreenRects().Count > 0);
            // Reads the Video button's screen rectangle from the live overlay. The cursor hovers 5
            // px to the left first, then clicks the button's centre.
            var b = SelectionOverlay.Current!.ButtonScreenRects().First(x => x.Name == "Video").Rect;
            Move(Center(b).X - 5, Center(b).Y);
            Click(Center(b).X, Center(b).Y);
        });
        fails += Report("overlay click Video button",
            r is { Action: CaptureAction.Video } rr && rr.Area == SelRect(300, 300, 800, 600),
            $"action={r?.Action} area={r?.Area}");

        r = RunOverlayWith(() =>
        {
            Drag(300, 300, 800, 600);
            WaitFor(() => SelectionOverlay.Current?.ButtonScreenRects().Count > 0);
            // C must switch the cursor off and D must set a 3-second delay. Both show up in the
            // PickResult.
            SendKeys.SendWait("c");   // cursor off
            Thread.Sleep(80);
            SendKeys.SendWait("d");   // delay → 3
            Thread.Sleep(80);
            SendKeys.SendWait("{ENTER}");
        });
        fails += Report("overlay cursor/delay toggles",
            r is { Cursor: false, DelaySec: 3 }, $"cursor={r?.Cursor} delay={r?.DelaySec}");

        // Uses the first top-level window larger than 200x200 and skips the check if none exists.
        // The expected window is whatever WindowFinder.At reports at that window's centre.
        var win = WindowFinder.TopLevel().FirstOrDefault(w => w.Bounds.Width > 200 && w.Bounds.Height > 200);
        if (win == null) Console.WriteLine("overlay window snap: SKIP (no suitable window)");
        else
        {
            var pt = Center(win.Bounds);
            var expect = WindowFinder.At(pt)!;
            r = RunOverlayWith(() =>
            {
                // A click without a drag picks the window under the cursor. The expected area is
                // that window's bounds clipped to the screen.
                Move(pt.X - 3, pt.Y); Thread.Sleep(150);  // hover, then click
                Click(pt.X, pt.Y);                         // no drag → window pick
                WaitFor(() => SelectionOverlay.Current?.ButtonScreenRects().Count > 0);
                SendKeys.SendWait("{ENTER}");
            });
            fails += Report("overlay window snap",
                r?.Area == Rectangle.Intersect(expect.Bounds, CaptureTarget.FullScreen()),
                $"window bounds {expect.Bounds} got {r?.Area}");
        }

        // ---- Image-only mode: minimal toolbar ----
        var imageOnlyNames = "";
        // In Image mode the toolbar must list neither Video nor Scroll. The V key is sent, yet the
        // result must still be an Image action.
        r = RunOverlayWith(() =>
        {
            Drag(300, 300, 800, 600);             // selection 300,300 500x300
            WaitFor(() => SelectionOverlay.Current?.ButtonScreenRects().Count > 0);
            imageOnlyNames = string.Join(",", SelectionOverlay.Current!.ButtonScreenRects().Select(b => b.Name));
            SendKeys.SendWait("v");               // shown + ignored
            Thread.Sleep(100);
            SendKeys.SendWait("{ENTER}");
        }, CaptureMode.Image);
        fails += Report("overlay Image-only mode",
            r?.Action == CaptureAction.Image && !imageOnlyNames.Contains("Video") && !imageOnlyNames.Contains("Scroll"),
            $"action={r?.Action} buttons=[{imageOnlyNames}]");

        // ---- cancel ------------------------------------------------------
        var cancel = RunOverlayWith(() =>
        {
            Drag(300, 300, 800, 600);
            Thread.Sleep(150);
            SendKeys.SendWait("{ESC}");
        });
        fails += Report("overlay cancel", cancel == null, "got " + (cancel?.ToString() ?? "null"));
        }
        finally { SelectionOverlay.ExcludeFromCaptureEnabled = true; }
        return fails;
    }

    // ---------- full app: hotkey → overlay → capture → editor ---------------
    static int MainFlow(string dir)
    {
        int fails = 0;
        // The backup holds five of the loaded settings and is saved in finally, putting those
        // values back after the capture run.
        var settings = Settings.Load();
        var backup = new Settings
        {
            Mode = settings.Mode, Cursor = settings.Cursor, Audio = settings.Audio,
            DelaySec = settings.DelaySec, OpenEditor = settings.OpenEditor,
        };
        SelectionOverlay.ExcludeFromCaptureEnabled = false;
        MainForm? main = null;
        try
        {
            main = new MainForm();
            main.Show();
            // Gives the main form a second to set up before capturing its UI and starting a
            // capture.
            Pump(1000); // hook install

            // Proof the app's actual UI can render.
            using (var shot = Screenshot.Capture(
                Rectangle.Intersect(main.Bounds, CaptureTarget.FullScreen()), false, EngineKind.Gdi, out _))
                Screenshot.SaveBitmap(shot, Path.Combine(dir, "main_ui.png"));

            // Counts the open editors first, so that exactly one new editor has to appear.
            var editorsBefore = Application.OpenForms.OfType<EditorForm>().Count();
            var t = Task.Run(() =>
            {
                Thread.Sleep(2000);
                Drag(320, 260, 820, 560);
                WaitFor(() => SelectionOverlay.Current?.ButtonScreenRects().Count > 0);
                SendKeys.SendWait("i"); // image mode
            });
            main.RunCapture(CaptureMode.AllInOne);
            t.Wait();
            Pump(500);

            var editor = Application.OpenForms.OfType<EditorForm>().LastOrDefault();
            bool opened = Application.OpenForms.OfType<EditorForm>().Count() == editorsBefore + 1 && editor != null;
            // The editor's image must measure 500x300, the size of the dragged area.
            bool sized = editor != null && editor.BaseImage.Width == 500 && editor.BaseImage.Height == 300;
            fails += Report("main: capture -> editor", opened && sized,
                $"editor opened={opened} image={editor?.BaseImage.Width}x{editor?.BaseImage.Height} expected 500x300");
            // The capture must also leave a safety copy at LastSavedPath. The file is deleted
            // afterwards, and a failed delete is ignored.
            var saved = main.LastSavedPath != null && File.Exists(main.LastSavedPath);
            fails += Report("main: safety copy saved", saved, $"path={main.LastSavedPath}");
            if (main.LastSavedPath != null) try { File.Delete(main.LastSavedPath); } catch { }
            editor?.Close();
        }
        catch (Exception e)
        {
            Console.WriteLine("main flow: EXCEPTION " + e); fails++;
        }
        finally
        {
            SelectionOverlay.ExcludeFromCaptureEnabled = true;
            main?.Close();
            backup.Save();
        }
        return fails;
    }

    // ---------- update: real version check against the feed, show the dialog,
    //            then apply it (download + restart). Destructive on purpose —
    //            run only in a dedicated job. ----------
    static int UpdateUi(string dir)
    {
        Console.WriteLine($"update: installed={Updater.IsInstalled} current={Updater.CurrentVersion} source={Updater.SourceDescription}");
        // Blocks on the feed check. A null info fails the test, using the returned message or a
        // default text.
        var (info, msg) = Updater.CheckAsync().GetAwaiter().GetResult();
        if (info == null) return Report("update: check", false, msg ?? "no newer version in the feed");
        Report("update: check", true, $"found {info.TargetFullRelease.Version}, deltas={info.DeltasToTarget.Length}");

        // ShowFor opens the dialog, the pump lets it appear, and First finds it by type. First
        // throws if no UpdateForm is open.
        UpdateForm.ShowFor(info);
        Pump(800);
        var form = Application.OpenForms.OfType<UpdateForm>().First();
        using (var shot = Screenshot.Capture(Rectangle.Intersect(form.Bounds, CaptureTarget.FullScreen()),
            false, EngineKind.Gdi, out _))
            Screenshot.SaveBitmap(shot, Path.Combine(dir, "update_ui.png"));

        Console.WriteLine("update: downloading + applying (process restarts)…");
        Console.Out.Flush();
        // A successful update restarts the process, so this loop never reaches its end normally.
        // It polls for up to 3 minutes, and if the task completes it pumps 5 s more to give the
        // restart a chance.
        var task = form.StartUpdateAsync();
        // Pump messages while the download runs; the restart kills us on
        // success. Ending the task or reaching the deadline without it → fail loudly.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.Elapsed < TimeSpan.FromMinutes(3))
        {
            Application.DoEvents();
            Thread.Sleep(30);
            if (task.IsCompleted) { Pump(5000); break; }
        }
        // Reaching this line is always a failure. The message comes from the task's exception,
        // from the task completing without a restart, or from the 3-minute timeout.
        return Report("update: apply", false, task.IsFaulted ? task.Exception!.GetBaseException().Message
            : task.IsCompleted ? "update ended without a restart" : "still downloading after 3 minutes");
    }
}
