/*
 * Tests the app's settings file, its picture and video library, its icon file and its text-capture
 * window. The static constructor points the per-user folders at a fresh temporary root before the
 * first test of this class runs. Dispose then deletes that root, restores the OCR model store
 * saved when the test object was made, and resets the OCR service. The two OCR tests put in their
 * own model store and call Reset before Capture draws text, opens OcrResultForm and pumps messages
 * until its recognition task has finished.
 */
extern alias app;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using app::Mivozo.App;
using Mivozo.Core.Ocr;
using Xunit;

namespace Mivozo.Tests;

/// <summary>
/// DisableParallelization keeps this collection from running beside any other, so no other test
/// runs while these tests change environment variables and OcrService state, which the whole
/// process shares.
/// </summary>
[CollectionDefinition("Alone", DisableParallelization = true)]
public class AloneCollection;

/// <summary>
/// The app's settings, library, icon and text-capture window. The per-user folders (Mono follows
/// XDG_DATA_HOME, XDG_PICTURES_DIR, XDG_VIDEOS_DIR) point into a temporary folder; run alone, as the
/// OCR model and those folders are process-wide.
/// </summary>
[Collection("Alone")]
public class AppTests : IDisposable
{
    /// <summary>
    /// A GUID in the name keeps each run's folder apart from any other run's.
    /// </summary>
    static readonly string Root = Path.Combine(Path.GetTempPath(), "mivozo-app-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs once, before the first AppTests object is made; the StartsWith(Root) asserts check that
    /// Settings and Library picked these folders up.
    /// </summary>
    static AppTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", Path.Combine(Root, "Pictures"));
        Environment.SetEnvironmentVariable("XDG_VIDEOS_DIR", Path.Combine(Root, "Videos"));
    }

    /// <summary>
    /// xUnit makes one AppTests object per test, so each test saves the store it started with and
    /// Dispose puts it back.
    /// </summary>
    readonly OcrModelStore _saved = OcrService.Models;

    public void Dispose()
    {
        OcrService.Models = _saved;
        // Reset after the store is restored, so the next test's OCR starts again from the saved
        // models.
        OcrService.Reset();
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }

    [Fact]
    public void Settings_come_back_after_save_and_a_broken_file_gives_the_defaults()
    {
        Assert.StartsWith(Root, Settings.FilePath);
        // Every value here differs from the defaults asserted below, so a field that Save or Load
        // drops shows up as a mismatch.
        var s = new Settings { Mode = CaptureMode.Text, Cursor = false, Audio = true, DelaySec = 5, OpenEditor = false, OcrDevice = OcrDevice.Cpu };
        s.Save();
        var l = Settings.Load();
        Assert.Equal((CaptureMode.Text, false, true, 5, false, OcrDevice.Cpu), (l.Mode, l.Cursor, l.Audio, l.DelaySec, l.OpenEditor, l.OcrDevice));

        // JSON cut off inside a literal: Load gives all the defaults rather than throwing or
        // keeping the readable Mode of 4.
        File.WriteAllText(Settings.FilePath, "{ \"Mode\": 4, \"Cursor\": fal");
        var d = Settings.Load();
        Assert.Equal((CaptureMode.AllInOne, true, false, 0, true, OcrDevice.Auto), (d.Mode, d.Cursor, d.Audio, d.DelaySec, d.OpenEditor, d.OcrDevice));
    }

    [Fact]
    public void Recent_lists_newest_first_within_the_filters_thumbs_survive_a_bad_file_and_LoadImage_leaves_it_free()
    {
        Assert.StartsWith(Root, Library.ImageDir);
        Assert.StartsWith(Root, Library.VideoDir);
        Directory.CreateDirectory(Library.ImageDir);
        Directory.CreateDirectory(Library.VideoDir);
        // A fixed UTC base; each file's write time is base plus its minutes: d.png 5, notes.txt 4,
        // b.JPG 3, c.mp4 2, a.png 1.
        var t = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        string Make(string dir, string name, int minutes, Color c)
        {
            var p = Path.Combine(dir, name);
            using (var b = new Bitmap(8, 6)) { using (var g = Graphics.FromImage(b)) g.Clear(c); b.Save(p); }
            File.SetLastWriteTimeUtc(p, t.AddMinutes(minutes));
            return p;
        }
        var a = Make(Library.ImageDir, "a.png", 1, Color.Red);
        Make(Library.ImageDir, "b.JPG", 3, Color.Green);
        Make(Library.ImageDir, "notes.txt", 4, Color.Blue);
        Make(Library.VideoDir, "c.mp4", 2, Color.Blue);
        Make(Library.VideoDir, "d.png", 5, Color.Blue);
        static string[] Names(List<FileInfo> l) => l.Select(f => f.Name).ToArray();

        // Newest first across both folders is d, notes, b, c, a. Only b.JPG, c.mp4 and a.png come
        // back, so each folder keeps only its own kind of file, and the upper-case JPG still
        // counts.
        Assert.Equal(new[] { "b.JPG", "c.mp4", "a.png" }, Names(Library.Recent(10, true, true)));
        Assert.Equal(new[] { "b.JPG", "a.png" }, Names(Library.Recent(10, true, false)));
        Assert.Equal(new[] { "c.mp4" }, Names(Library.Recent(10, false, true)));
        // A count of 2 keeps the two newest that pass the filters.
        Assert.Equal(new[] { "b.JPG", "c.mp4" }, Names(Library.Recent(2, true, true)));

        // The thumbnail of a picture, and the bare canvas for a file that is no picture.
        var empty = Path.Combine(Library.ImageDir, "empty.png");
        File.WriteAllBytes(empty, new byte[0]);
        // A 40×30 thumbnail of the 8×6 red picture: its centre pixel is red.
        using (var th = (Bitmap)Library.Thumb(new FileInfo(a), 40, 30)) Assert.Equal(Color.Red.ToArgb(), th.GetPixel(20, 15).ToArgb());
        // The zero-byte file gives a thumbnail filled with Theme.Canvas instead of an exception.
        using (var th = (Bitmap)Library.Thumb(new FileInfo(empty), 40, 30)) Assert.Equal(Theme.Canvas.ToArgb(), th.GetPixel(20, 15).ToArgb());

        // Linux never locks an open file, so this checks what a lazy load would lose: the pixels.
        using var img = Library.LoadImage(a);
        // The same path now holds a blue picture; img still reading red shows LoadImage kept the
        // pixels it read.
        File.Delete(a);
        Make(Library.ImageDir, "a.png", 1, Color.Blue);
        Assert.Equal((8, 6, Color.Red.ToArgb()), (img.Width, img.Height, img.GetPixel(3, 3).ToArgb()));
    }

    [Fact]
    public void The_icon_file_holds_the_logo_at_16_32_48_and_256()
    {
        // Dispose deletes Root after every test, so it is made again here.
        Directory.CreateDirectory(Root);
        var path = Path.Combine(Root, "x.ico");
        Theme.SaveIco(path);
        var bytes = File.ReadAllBytes(path);
        // ICO header: reserved 0, type 1 (icon), 4 images, each value little-endian.
        Assert.Equal(new byte[] { 0, 0, 1, 0, 4, 0 }, bytes.Take(6));
        // Each 16-byte directory entry starts with the width byte, so these are the four sizes in
        // order.
        Assert.Equal(new[] { 16, 32, 48, 0 }, Enumerable.Range(0, 4).Select(i => (int)bytes[6 + 16 * i]));
        // 0 stands for 256; Mono's Icon reads it as 0 and never picks it, so its header is read here.
        var at = BitConverter.ToInt32(bytes, 6 + 16 * 3 + 12);
        // A BITMAPINFOHEADER of 40 bytes, 256 wide and 512 high, because an icon bitmap's height
        // counts its colour and mask rows together.
        Assert.Equal((40, 256, 512), (BitConverter.ToInt32(bytes, at), BitConverter.ToInt32(bytes, at + 4), BitConverter.ToInt32(bytes, at + 8)));
        foreach (var s in new[] { 16, 32, 48 })
        {
            using var sized = new Icon(path, s, s);
            using var bmp = sized.ToBitmap();
            Assert.Equal(new Size(s, s), bmp.Size);
            // The white lens in the middle of the sea-green tile.
            Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(s / 2, s / 2).ToArgb());
            // An opaque pixel an eighth of the way down shows the tile reaches close to the top
            // edge.
            Assert.Equal(255, bmp.GetPixel(s / 2, s / 8).A);
        }
    }

    /// <summary>
    /// Draws each line in black at 60 px spacing and opens the result window. It then pumps until
    /// Running is a completed task or 60 s pass (a null Running keeps it waiting), and pumps 20
    /// more times so updates posted to the window are shown.
    /// </summary>
    static OcrResultForm Capture(params string[] lines)
    {
        using var bmp = new Bitmap(700, 60 * lines.Length);
        using (var g = Graphics.FromImage(bmp))
        using (var font = new Font("DejaVu Sans", 16))
        {
            g.Clear(Color.White);
            for (int i = 0; i < lines.Length; i++) g.DrawString(lines[i], font, Brushes.Black, 20, 15 + 60 * i);
        }
        var f = OcrResultForm.ShowFor(bmp);
        for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 60000 && f.Running is not { IsCompleted: true }; Thread.Sleep(20))
            Application.DoEvents();
        for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(10); }
        return f;
    }

    /// <summary>
    /// Depth first: each child comes before its own children.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    [Fact]
    public void Grab_text_reads_english_lines_into_the_window()
    {
        OcrService.Models = new OcrModelStore(OcrSource.Models);
        OcrService.Reset();
        string[] lines = { "Meeting notes for Friday", "Send the report by 5 pm." };
        using var f = Capture(lines);
        // Carriage returns are dropped so the text compares with lines joined by \n alone.
        Assert.Equal(string.Join("\n", lines), f.Result?.Text.Replace("\r", ""));
        // Single also checks that the window holds exactly one text box.
        Assert.Equal(f.Result!.Text, All(f).OfType<TextBox>().Single().Text);
    }

    [Fact]
    public void Grab_text_without_the_model_shows_the_download_banner_and_the_reason() => OcrTests.WithoutWindowsOcr(Path.Combine(Root, "tessdata"), () =>
    {
        // A store on a folder that is never made holds no model; after Reset, recognition gives no
        // result and the window shows the reason and the download banner.
        OcrService.Models = new OcrModelStore(Path.Combine(Root, "none"));
        OcrService.Reset();
        using var f = Capture("Anything");
        Assert.Null(f.Result);
        Assert.Contains("needs the local OCR model", All(f).OfType<TextBox>().Single().Text);
        Assert.Contains(All(f).OfType<Label>(), l => l.Visible && l.Text.StartsWith("Text recognition needs the local Thai + English model"));
    });
}
