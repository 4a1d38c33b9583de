/*
 * Tests the MP4 screen recorder against a real window whose colour keeps changing, so both the
 * encoded pixels and the stream metadata can be checked. The shared fixture shows the window at a
 * fixed screen rectangle on its own UI thread, and each test records that rectangle. The resulting
 * files are then inspected through the external ffprobe and ffmpeg processes. A kill mid-recording
 * is imitated by cutting a copy of the file before its last index box. xUnit builds a new test
 * instance per test, so each test gets its own temporary folder, which is deleted on dispose.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Mivozo.Core;
using Xunit;

namespace Mivozo.Tests;

/// <summary>Recordings read the screen, so they run alone.</summary>
[CollectionDefinition("Video", DisableParallelization = true)]
public class VideoCollection;

/// <summary>A borderless window at a fixed place that repaints itself in a new colour every 100 ms.</summary>
public sealed class ChangingWindow : IDisposable
{
    /// <summary>
    /// Every test records exactly this rectangle, so ffprobe must report 320 by 240.
    /// </summary>
    public static readonly Rectangle Area = new(120, 100, 320, 240);
    static readonly Color[] Palette = [Color.Red, Color.Lime, Color.Blue, Color.Yellow, Color.Magenta, Color.Cyan];
    readonly Form _form = new()
    {
        FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, TopMost = true,
        Location = Area.Location, Size = Area.Size, ShowInTaskbar = false,
    };

    public ChangingWindow()
    {
        using var shown = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            int n = 0;
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            // The Windows Forms timer ticks on the UI thread; the first tick picks index 1 (Lime)
            // and the six colours repeat every 600 ms.
            t.Tick += (_, _) => _form.BackColor = Palette[++n % Palette.Length];
            // The timer starts and the constructor is released only once the form has actually
            // been displayed.
            _form.Shown += (_, _) => { t.Start(); shown.Set(); };
            Application.Run(_form);
        }) { IsBackground = true };
        // A Windows Forms message loop needs a single-threaded apartment.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // A false return after 10 seconds fails the fixture and, with it, every test in the class.
        Assert.True(shown.Wait(10_000), "the test window did not show");
        Thread.Sleep(300);
    }

    /// <summary>
    /// Close must run on the UI thread; closing the form ends Application.Run there.
    /// </summary>
    public void Dispose() => _form.Invoke(new Action(_form.Close));
}

[Collection("Video")]
public class VideoTests : IClassFixture<ChangingWindow>, IDisposable
{
    /// <summary>
    /// The GUID keeps the folders of different test instances apart.
    /// </summary>
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mivozo-video-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The recording lasts roughly ms milliseconds plus whatever time Start and Stop take.
    /// </summary>
    static RecordResult Record(RecordOptions o, int ms)
    {
        var rec = new Mp4Recorder(o);
        rec.Start();
        Thread.Sleep(ms);
        return rec.Stop();
    }

    static string Run(string exe, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Stderr is drained asynchronously while stdout is read, so neither pipe can fill up and
        // block the child process.
        var err = p.StandardError.ReadToEndAsync();
        string o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // A nonzero exit returns the stderr text with an "error: " prefix instead of stdout.
        return p.ExitCode == 0 ? o : "error: " + err.Result;
    }

    /// <summary>ffprobe's key=value answers about the first video stream, decoding every frame.</summary>
    static Dictionary<string, string> Probe(string path) =>
        Run("ffprobe", $"-v error -select_streams v:0 -count_frames -show_entries stream=codec_name,width,height,nb_read_frames:format=duration -of default=nw=1 \"{path}\"")
            .Split('\n').Select(l => l.Trim().Split('=')).Where(kv => kv.Length == 2).ToDictionary(kv => kv[0], kv => kv[1]);

    /// <summary>
    /// A missing or non-numeric frame count yields 0, which is what the killed-file checks expect.
    /// </summary>
    static int Frames(Dictionary<string, string> probe) =>
        probe.TryGetValue("nb_read_frames", out var n) && int.TryParse(n, out var k) ? k : 0;

    /// <summary>
    /// A copy of the file as a kill before the end leaves it: without its last index box (the moov a
    /// plain MP4 writes at the end, or a fragmented MP4's last moof with what follows).
    /// </summary>
    static string KilledCopy(string path)
    {
        var b = File.ReadAllBytes(path);
        // Top-level boxes are walked in order; each begins with a 4-byte big-endian size and a
        // 4-byte type, so a size of 24 moves at forward by 24.
        int last = 0, size;
        // The walk stops when fewer than 8 bytes remain or the size is under 8, which includes 0,
        // 1 and any value whose top bit makes it negative.
        for (int at = 0; at + 8 <= b.Length && (size = (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3]) >= 8; at += size)
            if (Encoding.ASCII.GetString(b, at + 4, 4) is "moov" or "moof") last = at;
        string cut = path + ".killed.mp4";
        // If no moov or moof box was found, last stays 0 and the copy is empty.
        File.WriteAllBytes(cut, b.Take(last).ToArray());
        return cut;
    }

    [Fact]
    public void Recording_a_changing_window_gives_h264_of_the_area_with_its_colours()
    {
        string path = Path.Combine(_dir, "plain.mp4");
        var sw = Stopwatch.StartNew();
        var r = Record(new RecordOptions(ChangingWindow.Area, path, Fps: 30, CrashSafe: false), 2000);
        double wall = sw.Elapsed.TotalSeconds;

        Assert.Equal(EngineKind.Gdi, r.Engine);
        Assert.False(r.EncoderStalled);
        // Thirty fps for two seconds would be 60 frames; the wide range tolerates timing jitter.
        Assert.InRange(r.FramesWritten, 20, 70);
        var p = Probe(path);
        Assert.Equal("h264", p["codec_name"]);
        Assert.Equal(("320", "240"), (p["width"], p["height"]));
        double dur = double.Parse(p["duration"], System.Globalization.CultureInfo.InvariantCulture);
        // The duration must lie between the recorder's own seconds less 0.3 and the measured wall
        // time plus 0.2.
        Assert.InRange(dur, r.Seconds - 0.3, wall + 0.2);
        // For example, a duration of 2.0 s at 30 fps allows 58 to 62 decoded frames.
        Assert.InRange(Frames(p), (int)(dur * 30) - 2, (int)(dur * 30) + 2);

        // Each decoded frame shrunk to one pixel: the window's colours changed during the recording.
        Run("ffmpeg", $"-v error -i \"{path}\" -vf scale=1:1 -f rawvideo -pix_fmt rgb24 \"{path}.rgb\"");
        var px = File.ReadAllBytes(path + ".rgb");
        // Dividing each channel by 64 gives buckets 0 to 3, so small encoding errors do not create
        // extra colours.
        var colours = Enumerable.Range(0, px.Length / 3).Select(i => (px[i * 3] / 64, px[i * 3 + 1] / 64, px[i * 3 + 2] / 64)).Distinct();
        Assert.True(colours.Count() >= 4, $"only {colours.Count()} colours were recorded");

        // A plain MP4 writes its index at the end: killed before that, nothing in it plays.
        Assert.Equal(0, Frames(Probe(KilledCopy(path))));
    }

    [Fact]
    public void Crash_safe_recording_is_fragmented_and_plays_when_cut_short()
    {
        string path = Path.Combine(_dir, "safe.mp4");
        // After 2.5 s of recording, the truncated copy must still decode between 25 and 75 frames.
        var r = Record(new RecordOptions(ChangingWindow.Area, path), 2500);
        Assert.True(r.FramesWritten > 0);
        // Killed before the last fragment was written: the fragments before it still play.
        Assert.InRange(Frames(Probe(KilledCopy(path))), 25, 75);
    }

    [Fact]
    public void Recording_with_system_audio_gives_an_aac_track_as_long_as_the_video()
    {
        string path = Path.Combine(_dir, "audio.mp4");
        var r = Record(new RecordOptions(ChangingWindow.Area, path, SystemAudio: true), 2000);
        Assert.True(r.FramesWritten > 0);
        // The csv output without the section prefix gives one "codec,duration" line per stream; a
        // repeated codec would make ToDictionary throw.
        var streams = Run("ffprobe", $"-v error -show_entries stream=codec_name,duration -of csv=p=0 \"{path}\"")
            .Split('\n').Select(l => l.Trim().Split(',')).Where(s => s.Length == 2).ToDictionary(s => s[0], s => double.Parse(s[1], System.Globalization.CultureInfo.InvariantCulture));
        // Exactly one audio and one video stream must exist.
        Assert.Equal(new[] { "aac", "h264" }, streams.Keys.OrderBy(k => k));
        Assert.InRange(streams["aac"], streams["h264"] - 0.5, streams["h264"] + 0.5);
    }

    [Fact]
    public void Disposing_a_recorder_without_Stop_ends_its_capture()
    {
        var rec = new Mp4Recorder(new RecordOptions(ChangingWindow.Area, Path.Combine(_dir, "disposed.mp4")));
        rec.Start();
        Thread.Sleep(500);
        // Dispose is called without Stop, and it alone must end the capture.
        rec.Dispose();
        Assert.False(rec.IsRunning);
    }

    [Fact]
    public void An_area_under_16x16_once_made_even_is_refused()
    {
        // A height of 15 must be refused, while 17 by 17 must construct without throwing.
        Assert.Throws<ArgumentException>(() => new Mp4Recorder(new RecordOptions(new Rectangle(0, 0, 100, 15), Path.Combine(_dir, "a.mp4"))));
        _ = new Mp4Recorder(new RecordOptions(new Rectangle(0, 0, 17, 17), Path.Combine(_dir, "b.mp4")));
    }
}
