/*
 * Runs the main capture window, where the chosen mode and options are written straight to the
 * shared Settings. The Capture button, tray menu items and global hotkeys all call RunCapture,
 * which goes through Guarded: the form hides, SelectionOverlay returns an area and action, and the
 * image, video, scroll or text path runs. Still images and stitched scrolls end in Finish, which
 * writes a PNG and then opens the editor or copies to the clipboard. The recent-captures list is
 * rebuilt from Library on activation and after each capture, reusing thumbnails cached by path and
 * write time. Closing the window only hides it to the tray; the tray's Exit item ends the app.
 */
using System.Text.Json;
using System.Drawing;
using System.Runtime.InteropServices;
using Mivozo.Core;
using Mivozo.Core.Ocr;

namespace Mivozo.App;

/// <summary>Capture home: mode chooser, a Capture button that always matches the current mode,
/// the full capture-option strip, and a library of recent items with open/copy/reveal/delete.</summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Shared settings object; every option click writes to it and saves at once, and RunCapture
    /// writes back the cursor and delay chosen in the overlay.
    /// </summary>
    private readonly Settings _s = Settings.Current;
    private readonly NotifyIcon _tray = new() { Icon = Theme.AppIcon, Text = "Mivozo", Visible = true };
    private readonly string _outDir = Library.ImageDir;
    private readonly string _videoDir = Library.VideoDir;
    private readonly ModeTab[] _tabs;
    private readonly CaptureButton _capture = new();
    private readonly OptionTile _tSel, _tCursor, _tAudio, _tDelay, _tAfter, _tOcr;
    private readonly ListView _lib = new() { View = View.LargeIcon, Dock = DockStyle.Fill, BackColor = Theme.Dark, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, MultiSelect = false, HideSelection = false, OwnerDraw = true };
    private readonly ImageList _thumbs = new() { ImageSize = new Size(176, 108), ColorDepth = ColorDepth.Depth32Bit };
    private readonly Label _libEmpty = new() { Dock = DockStyle.Fill, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 11) };
    private readonly Label _hk = new() { AutoSize = true, Top = 8, ForeColor = Theme.Muted, Anchor = AnchorStyles.Top | AnchorStyles.Right };
    /// <summary>
    /// Maps full path plus last-write ticks to an index in _thumbs. A file rewritten later gets a
    /// new key and a new thumbnail, while unchanged files reuse theirs across refreshes. Entries
    /// are only ever added.
    /// </summary>
    private readonly Dictionary<string, int> _thumbCache = new();
    /// <summary>
    /// _busy blocks a second capture while one is running; _exiting lets FormClosing close the form
    /// instead of hiding it.
    /// </summary>
    private bool _busy, _exiting;
    /// <summary>
    /// Text of the main hotkey shown in the labels and the hide-to-tray balloon; it becomes
    /// PrintScreen once that key is registered.
    /// </summary>
    private string _mainHotkey = "Ctrl+Shift+S";
    /// <summary>
    /// Path of the last PNG written by Finish; video recordings don't update it.
    /// </summary>
    internal string? LastSavedPath;
    /// <summary>
    /// Delay choices, in seconds, that the delay tile steps through in order.
    /// </summary>
    private static readonly int[] Delays = { 0, 3, 5, 10 };
    /// <summary>
    /// Retries registering PrintScreen every 5 seconds when it could not be taken at startup.
    /// </summary>
    private readonly System.Windows.Forms.Timer _prtscRetry = new() { Interval = 5000 };
    private readonly LinkLabel _upd = new() { Text = "Check for updates", AutoSize = true, LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentHot, LinkBehavior = LinkBehavior.HoverUnderline };

    public MainForm()
    {
        Text = "Mivozo Capture";
        Width = 1010; Height = 720; MinimumSize = new Size(990, 600);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Dark; ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 9.5f);
        Theme.StyleTitleBar(this);

        // Applies the saved OCR device before any OCR can run; the OCR tile's click handler keeps
        // the two in step afterwards.
        OcrService.Device = _s.OcrDevice;

        var top = new Panel { Dock = DockStyle.Top, Height = 250, BackColor = Theme.Panel };
        top.Paint += (_, e) =>
        {
            using var pen = new Pen(Theme.Border);
            e.Graphics.DrawLine(pen, 0, top.Height - 1, top.Width, top.Height - 1);
        };

        var modePanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Left, Width = 176, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, BackColor = Theme.Dark, Padding = new Padding(0, 14, 0, 0)
        };
        (CaptureMode Mode, string Glyph, string Text)[] tabDefs =
        {
            (CaptureMode.AllInOne, "◎", "All-in-One"), (CaptureMode.Image, "▣", "Image"),
            (CaptureMode.Video, "●", "Video"), (CaptureMode.Scroll, "⇕", "Scrolling"),
            (CaptureMode.Text, "Ŧ", "Text (OCR)")
        };
        _tabs = tabDefs.Select(x => new ModeTab(x.Mode, x.Glyph, x.Text)).ToArray();
        foreach (var t in _tabs)
        {
            t.Margin = new Padding(0, 0, 0, 2);
            // A tab click changes the mode used by later captures that aren't forced, and SyncUi
            // updates the tiles and the Capture button to match.
            t.Click += (_, _) => { _s.Mode = t.Mode; SyncUi(); _s.Save(); };
            modePanel.Controls.Add(t);
        }

        var capDock = new Panel { Dock = DockStyle.Right, Width = 200, BackColor = Theme.Panel };
        _capture.Location = new Point(30, 26);
        _capture.Click += (_, _) => RunCapture();
        var capLabel = new Label { Name = "capLabel", AutoSize = false, Width = 200, Height = 22, Top = 172, Left = 0, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Muted };
        capDock.Controls.Add(_capture); capDock.Controls.Add(capLabel);

        var mid = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Panel, Padding = new Padding(24, 18, 0, 0) };
        var head = new Label { Text = "Capture settings", Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Theme.Text, AutoSize = true, Left = 24, Top = 16 };
        var presetSub = new Label { Name = "presetSub", ForeColor = Theme.Muted, AutoSize = true, Left = 26, Top = 42 };
        var tiles = new FlowLayoutPanel
        {
            Left = 20, Top = 70, Width = 600, Height = 172, WrapContents = true,
            BackColor = Color.Transparent, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        };
        _tSel = new OptionTile("Selection", "⬚", "Region") { Info = true };
        _tCursor = new OptionTile("Capture cursor", "➚", "");
        _tAudio = new OptionTile("System audio", "♪", "");
        _tOcr = new OptionTile("OCR runs on", "⚙", "");
        _tDelay = new OptionTile("Time delay", "◷", "");
        _tAfter = new OptionTile("After capture", "✎", "");
        foreach (var tile in new[] { _tSel, _tCursor, _tAudio, _tOcr, _tDelay, _tAfter }) tiles.Controls.Add(tile);
        mid.Controls.AddRange(new Control[] { head, presetSub, tiles });
        // Keeps the tile strip 30 px narrower than the middle panel, but never below 300 px, so
        // the tiles rewrap on resize.
        mid.Resize += (_, _) => tiles.Width = Math.Max(300, mid.Width - 30);
        top.Controls.Add(mid); top.Controls.Add(capDock); top.Controls.Add(modePanel);

        // brand bar
        var brand = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Theme.Dark };
        brand.Paint += (_, e) =>
        {
            var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.DrawIcon(Theme.AppIcon, new Rectangle(18, 9, 28, 28));
            using var bf = new Font("Segoe UI Semibold", 14f);
            using var bb = new SolidBrush(Color.White);
            g.DrawString("Mivozo", bf, bb, 52, 9);
            using var sf = new Font("Segoe UI", 9.5f);
            using var sb = new SolidBrush(Theme.Accent);
            g.DrawString("Capture  •  Record  •  Edit", sf, sb, 140, 15);
        };
        _lib.LargeImageList = _thumbs;

        var libHead = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Theme.Dark };
        libHead.Paint += (_, e) =>
        {
            using var f = new Font("Segoe UI", 11f, FontStyle.Bold);
            using var b = new SolidBrush(Theme.Text);
            e.Graphics.DrawString("Recent captures", f, b, 24, 14);
            using var under = new SolidBrush(Theme.Accent);
            e.Graphics.FillRectangle(under, 26, 38, 40, 3);
        };

        var libHolder = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 6, 10, 0), BackColor = Theme.Dark };
        libHolder.Controls.Add(_lib); libHolder.Controls.Add(_libEmpty);
        _libEmpty.Text = "Nothing captured yet.\r\nPress Capture, drag an area, choose Image / Video / Scroll.";
        // The label and the list share the holder; bringing the label to the front lets it cover
        // the list whenever it is visible.
        _libEmpty.BringToFront();

        var foot = new Panel { Dock = DockStyle.Bottom, Height = 32, BackColor = Theme.Panel };
        var folder = new LinkLabel { Text = "Open folder", AutoSize = true, Left = 24, Top = 8, LinkColor = Theme.Accent, ActiveLinkColor = Theme.AccentHot, LinkBehavior = LinkBehavior.HoverUnderline };
        // The folder is created first so Explorer opens it even before anything has been saved.
        folder.Click += (_, _) => { Directory.CreateDirectory(_outDir); System.Diagnostics.Process.Start("explorer.exe", "\"" + _outDir + "\""); };
        var updLabel = new Label { Text = $"v{Updater.CurrentVersion}", AutoSize = true, Left = 120, Top = 8, ForeColor = Theme.Muted };
        _upd.Left = 170; _upd.Top = 8;
        _upd.Click += async (_, _) => await CheckUpdates(interactive: true);
        foot.Controls.Add(folder); foot.Controls.Add(updLabel); foot.Controls.Add(_upd); foot.Controls.Add(_hk);
        // Keeps the hotkey hint right-aligned, 20 px from the footer's right edge.
        foot.Resize += (_, _) => _hk.Left = foot.Width - _hk.Width - 20;

        // Docked controls are laid out from the last added to the first. That puts brand at the
        // very top, then the option panel, footer and library header, and the Fill holder takes
        // what remains.
        Controls.Add(libHolder);
        Controls.Add(libHead); Controls.Add(foot); Controls.Add(top);
        Controls.Add(brand);

        _tCursor.Click += (_, _) => { _s.Cursor = !_s.Cursor; _s.Save(); SyncUi(); };
        // Steps OcrDevice through its values 0 to 3 and wraps, e.g. 3 + 1 = 4 and 4 % 4 = 0. The
        // new device is saved and passed to OcrService at once.
        _tOcr.Click += (_, _) => { _s.OcrDevice = (OcrDevice)(((int)_s.OcrDevice + 1) % 4); _s.Save(); OcrService.Device = _s.OcrDevice; SyncUi(); };
        // SyncUi disables this tile outside All-in-One and Video, and this check stops a click
        // there from flipping the audio setting.
        _tAudio.Click += (_, _) => { if (!_tAudio.Enabled) return; _s.Audio = !_s.Audio; _s.Save(); SyncUi(); };
        // Moves to the next entry of Delays and wraps at the end: 5 is at index 2 and becomes 10,
        // and 10 at index 3 becomes Delays[0] = 0. A value not in the list, such as one set in the
        // overlay, gives IndexOf -1 and so resets to 0.
        _tDelay.Click += (_, _) => { _s.DelaySec = Delays[(Array.IndexOf(Delays, _s.DelaySec) + 1) % Delays.Length]; _s.Save(); SyncUi(); };
        _tAfter.Click += (_, _) => { _s.OpenEditor = !_s.OpenEditor; _s.Save(); SyncUi(); };
        // Sets every tile and the Capture button from the loaded settings before the form is first
        // shown.
        SyncUi();

        _lib.DrawItem += DrawLibItem;
        _lib.ItemActivate += (_, _) => OpenSelected();
        var menu = new ContextMenuStrip();
        menu.Renderer = new SeaRenderer();
        menu.Items.Add("Open", null, (_, _) => OpenSelected());
        menu.Items.Add("Copy image", null, (_, _) => CopySelected());
        // Explorer's /select switch opens the containing folder with the file highlighted.
        menu.Items.Add("Show in folder", null, (_, _) => { var p = SelectedPath(); if (p != null) System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + p + "\""); });
        menu.Items.Add("Delete", null, (_, _) => DeleteSelected());
        _lib.ContextMenuStrip = menu;

        _tray.ContextMenuStrip = new ContextMenuStrip { Renderer = new SeaRenderer() };
        _tray.ContextMenuStrip.Items.Add("Capture", null, (_, _) => RunCapture());
        _tray.ContextMenuStrip.Items.Add("Scrolling capture", null, (_, _) => RunCapture(CaptureMode.Scroll));
        _tray.ContextMenuStrip.Items.Add("Record video", null, (_, _) => RunCapture(CaptureMode.Video));
        _tray.ContextMenuStrip.Items.Add("Grab text (OCR)", null, (_, _) => RunCapture(CaptureMode.Text));
        _tray.ContextMenuStrip.Items.Add("Check for updates", null, async (_, _) => await CheckUpdates(interactive: true));
        _tray.ContextMenuStrip.Items.Add("Open Mivozo", null, (_, _) => ShowMain());
        // _exiting is set first so the FormClosing handler lets this close go through.
        _tray.ContextMenuStrip.Items.Add("Exit", null, (_, _) => { _exiting = true; _tray.Visible = false; Application.Exit(); });
        _tray.DoubleClick += (_, _) => ShowMain();
        FormClosing += (_, e) =>
        {
            // Only a user close while not exiting becomes hide-to-tray; closes from
            // Application.Exit, Windows shutdown and other reasons proceed.
            if (_exiting || e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true; Hide();
            _tray.ShowBalloonTip(1800, "Mivozo is still running", "Press " + _mainHotkey + " to capture. Right-click the tray icon to exit.", ToolTipIcon.Info);
        };
        // The library is rebuilt each time the window gains focus, so files added or removed
        // outside the app show up.
        Activated += (_, _) => RefreshLibrary();
        Shown += (_, _) => RefreshLibrary();
        // BeginInvoke queues the label and balloon changes onto this form's UI thread, so the
        // event can be raised from any thread.
        Updater.UpdateFound += info => BeginInvoke(new Action(() =>
        {
            _upd.Text = $"Update to v{info.TargetFullRelease.Version}";
            _upd.LinkColor = Theme.AccentHot;
            _upd.Font = new Font(Font, FontStyle.Bold);
            _tray.ShowBalloonTip(4000, "Mivozo update available", $"Version {info.TargetFullRelease.Version} is ready. Click to update.", ToolTipIcon.Info);
        }));
        // Once Updater.Available holds an update, a click on any of the tray's balloons opens the
        // update window.
        _tray.BalloonTipClicked += (_, _) => { if (Updater.Available is { } u) UpdateForm.ShowFor(u, null); };
        // A callback is passed rather than the current value, so later changes to AutoUpdate are
        // seen by the background checks.
        Updater.StartBackgroundChecks(() => _s.AutoUpdate);
    }

    /// <summary>
    /// With interactive true, the user sees the check's error or an up-to-date message; with false,
    /// a check that finds nothing only resets the link text.
    /// </summary>
    private async Task CheckUpdates(bool interactive)
    {
        // An update found earlier is shown directly without checking again; like a fresh find, it
        // gets no owner while the form is hidden.
        if (Updater.Available is { } cached) { UpdateForm.ShowFor(cached, Visible ? this : null); return; }
        // The link text serves as the progress indicator; it is restored only when no update is
        // found, since a found update opens its own window.
        _upd.Text = "Checking…";
        var (info, err) = await Updater.CheckAsync();
        if (info is not null) { UpdateForm.ShowFor(info, Visible ? this : null); return; }
        _upd.Text = "Check for updates";
        if (interactive)
            MessageBox.Show(err ?? $"Mivozo {Updater.CurrentVersion} is up to date.", "Mivozo updates", MessageBoxButtons.OK,
                err is null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Setting WindowState restores a minimized window, which Show alone leaves minimized.
    /// </summary>
    private void ShowMain() { Show(); WindowState = FormWindowState.Normal; Activate(); }

    /// <summary>
    /// Derives every tile value, visibility and enabled state from _s; it only reads settings, so
    /// callers save separately.
    /// </summary>
    private void SyncUi()
    {
        foreach (var t in _tabs) t.Selected = t.Mode == _s.Mode;
        // Only the All-in-One and Video modes can record audio.
        var canRecordAudio = _s.Mode is CaptureMode.AllInOne or CaptureMode.Video;
        _tCursor.Value = _s.Cursor ? "On" : "Off"; _tCursor.On = _s.Cursor;
        _tAudio.Enabled = canRecordAudio;
        _tAudio.Value = !canRecordAudio ? "Video only" : _s.Audio ? "On" : "Off";
        _tAudio.On = canRecordAudio && _s.Audio;
        // In Text mode the audio tile is hidden and the OCR device tile takes its place.
        _tAudio.Visible = _s.Mode != CaptureMode.Text;
        _tOcr.Visible = _s.Mode == CaptureMode.Text;
        // Named devices show their enum name in capitals.
        _tOcr.Value = _s.OcrDevice == OcrDevice.Auto ? "Auto (NPU→GPU→CPU)" : _s.OcrDevice.ToString().ToUpperInvariant();
        _tOcr.On = true;
        _tDelay.Value = _s.DelaySec == 0 ? "None" : $"{_s.DelaySec} sec"; _tDelay.On = _s.DelaySec > 0;
        _tAfter.Value = _s.OpenEditor ? "Open in Editor" : "Copy to Clipboard"; _tAfter.On = true;
        _tSel.Value = _s.Mode == CaptureMode.Scroll ? "Scrolling region" : "Region / Window";
        _capture.Mode = _s.Mode;
        // presetSub is a constructor local, so it is looked up again by its Name.
        if (Controls.Find("presetSub", true).FirstOrDefault() is Label sub)
            sub.Text = _s.Mode switch
            {
                CaptureMode.AllInOne => "Pick an area, then choose Image, Video or Scroll on the toolbar",
                CaptureMode.Image => "Still image of a region, window or screen",
                CaptureMode.Video => "MP4 recording (H.264) with optional system audio",
                CaptureMode.Text => "Select an area to read its text (Thai + English) and copy it",
                _ => "Auto-scrolls the area and stitches one tall image"
            };
    }

    // -------------------------------------------------------------------- hotkeys

    private const uint MOD_CTRL = 0x0002, MOD_SHIFT = 0x0004, MOD_NOREPEAT = 0x4000;
    /// <summary>
    /// HK_PRTSC is a separate id, so the retried PrintScreen registration doesn't collide with
    /// HK_MAIN, which may already hold Ctrl+Shift+S.
    /// </summary>
    private const int HK_MAIN = 1, HK_SCROLL = 2, HK_RECORD = 3, HK_TEXT = 4, HK_PRTSC = 5;
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint h, int id, uint mod, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint h, int id);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // PrintScreen alone is tried first. If another program holds it, registration fails and
        // the main hotkey falls back to Ctrl+Shift+S.
        if (RegisterHotKey(Handle, HK_MAIN, MOD_NOREPEAT, (uint)Keys.PrintScreen))
        {
            _mainHotkey = "PrintScreen";
        }
        else
        {
            RegisterHotKey(Handle, HK_MAIN, MOD_CTRL | MOD_SHIFT | MOD_NOREPEAT, (uint)Keys.S);
            // Unsubscribing first keeps a single handler on the timer if the handle is created
            // again.
            _prtscRetry.Tick -= RetryPrintScreen;
            _prtscRetry.Tick += RetryPrintScreen;
            _prtscRetry.Start();
        }
        RegisterHotKey(Handle, HK_SCROLL, MOD_CTRL | MOD_SHIFT | MOD_NOREPEAT, (uint)Keys.L);
        RegisterHotKey(Handle, HK_RECORD, MOD_CTRL | MOD_SHIFT | MOD_NOREPEAT, (uint)Keys.R);
        RegisterHotKey(Handle, HK_TEXT, MOD_CTRL | MOD_SHIFT | MOD_NOREPEAT, (uint)Keys.T);
        UpdateHotkeyLabels();
    }

    private void RetryPrintScreen(object? s, EventArgs e)
    {
        // Does nothing until the form has a handle and the key is free. On success the timer
        // stops, so the retry repeats only until its first success; WndProc treats HK_PRTSC like
        // HK_MAIN.
        if (!IsHandleCreated || !RegisterHotKey(Handle, HK_PRTSC, MOD_NOREPEAT, (uint)Keys.PrintScreen)) return;
        _prtscRetry.Stop();
        _mainHotkey = "PrintScreen";
        UpdateHotkeyLabels();
        _tray.ShowBalloonTip(2500, "Mivozo", "PrintScreen is now the capture hotkey.", ToolTipIcon.Info);
    }

    private void UpdateHotkeyLabels()
    {
        if (Controls.Find("capLabel", true).FirstOrDefault() is Label capLabel)
            capLabel.Text = "Hotkey: " + _mainHotkey;
        _hk.Text = _mainHotkey + " capture   •   Ctrl+Shift+L scrolling   •   Ctrl+Shift+R video   •   Ctrl+Shift+T text";
        // Places the hint from the form width; foot.Resize later corrects it from the footer's own
        // width.
        _hk.Left = Width - _hk.Width - 36;
    }

    /// <summary>
    /// This unregisters ids HK_MAIN to HK_PRTSC, every id defined above. It has to run before the
    /// base call, while Handle still refers to the window the hotkeys were registered against.
    /// </summary>
    protected override void OnHandleDestroyed(EventArgs e) { _prtscRetry.Stop(); for (int i = HK_MAIN; i <= HK_PRTSC; i++) UnregisterHotKey(Handle, i); base.OnHandleDestroyed(e); }

    protected override void WndProc(ref Message m)
    {
        // For the hotkey message, WParam holds the id that was given to RegisterHotKey.
        if (m.Msg == 0x0312)
        {
            int id = (int)m.WParam;
            // BeginInvoke lets WndProc return before a capture starts, since the capture paths
            // block for a long time while pumping messages.
            BeginInvoke(new Action(() =>
            {
                // RunCapture(null) uses the mode currently selected in the UI.
                if (id is HK_MAIN or HK_PRTSC) RunCapture(null);
                else if (id == HK_SCROLL) RunCapture(CaptureMode.Scroll);
                else if (id == HK_RECORD) RunCapture(CaptureMode.Video);
                else if (id == HK_TEXT) RunCapture(CaptureMode.Text);
            }));
        }
        base.WndProc(ref m);
    }

    // ----------------------------------------------------------------- capture

    private void Guarded(Action body)
    {
        // The capture paths call Application.DoEvents, so a hotkey can arrive mid-capture; this
        // flag makes that second call return at once.
        if (_busy) return;
        _busy = true;
        var wasVisible = Visible;
        Hide();
        // Pumping messages and pausing 150 ms gives the hidden window time to leave the screen
        // before anything is picked. Any exception becomes a warning box, and the form reappears
        // and the library refreshes whether the capture succeeded, failed or was abandoned.
        try { Application.DoEvents(); Thread.Sleep(150); body(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Mivozo", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { _busy = false; if (wasVisible) Show(); RefreshLibrary(); }
    }

    internal void RunCapture(CaptureMode? forced = null)
    {
        Guarded(() =>
        {
            // A mode passed in from a hotkey or tray item overrides the saved mode for this
            // capture only; _s.Mode is left unchanged.
            var r = SelectionOverlay.Pick(forced ?? _s.Mode, _s.Cursor, _s.DelaySec);
            // A null result means the pick was abandoned, so nothing is captured or saved.
            if (r is null) return;
            _s.Cursor = r.Cursor; _s.DelaySec = r.DelaySec;
            _s.Save(); SyncUi();
            // With a delay set, the countdown over the area replaces the fixed 150 ms pause.
            if (r.DelaySec > 0) CountdownForm.Run(r.Area, r.DelaySec);
            else Thread.Sleep(150);
            // The pick's Action, not the mode, selects which capture path runs.
            switch (r.Action)
            {
                case CaptureAction.Image: DoImage(r); break;
                case CaptureAction.Video: DoVideo(r); break;
                case CaptureAction.Scroll: DoScroll(r); break;
                case CaptureAction.Text: DoText(r); break;
            }
        });
    }

    private void DoImage(PickResult p)
    {
        var bmp = Screenshot.Capture(p.Area, p.Cursor, EngineKind.Gdi, out _);
        Finish(bmp, "capture");
    }

    /// <summary>
    /// Takes ownership of bmp: it is handed to the editor, or disposed after being copied to the
    /// clipboard. Files are named from the prefix and the local time to the second.
    /// </summary>
    private void Finish(Bitmap bmp, string name)
    {
        Directory.CreateDirectory(_outDir);
        var path = Path.Combine(_outDir, $"{name}-{DateTime.Now:yyyyMMdd-HHmmss}.png");
        Screenshot.SaveBitmap(bmp, path);
        LastSavedPath = path;
        if (_s.OpenEditor)
        {
            var ed = new EditorForm(bmp, Path.GetFileName(path));
            ed.Show(); ed.Activate();
        }
        else
        {
            Clipboard.SetImage(bmp);
            _tray.ShowBalloonTip(2000, "Mivozo", "Saved and copied to clipboard", ToolTipIcon.Info);
            bmp.Dispose();
        }
    }

    private void DoText(PickResult p)
    {
        // Text capture always leaves the cursor out, whatever the pick chose.
        using var bmp = Screenshot.Capture(p.Area, false, EngineKind.Gdi, out _);
        OcrResultForm.ShowFor(bmp);
    }

    private void DoScroll(PickResult p)
    {
        // Cancelling the HUD triggers the token that the scroll worker is given.
        using var hud = new ScrollHud(p.Area);
        hud.Show(); Application.DoEvents();
        ScrollResult? res = null; Exception? err = null;
        var cts = new CancellationTokenSource();
        hud.Cancelled += cts.Cancel;
        // Scrolling runs on a worker while this thread pumps messages every 15 ms so the HUD stays
        // responsive. The result and any exception come back through the captured locals.
        var w = Task.Run(() =>
        {
            try { res = ScrollCapture.Run(p.Area, new ScrollOptions(), new Progress<string>(hud.Report), cts.Token); }
            catch (Exception e) { err = e; }
        });
        while (!w.IsCompleted) { Application.DoEvents(); Thread.Sleep(15); }
        hud.Close();
        // The exception is rethrown on the UI thread so Guarded reports it in its warning box.
        if (err is not null) throw err;
        if (res is null) return;
        _tray.ShowBalloonTip(2500, "Mivozo", $"Scrolling capture: {res.Pages} pages, {res.Image.Height}px ({res.Reason})", ToolTipIcon.Info);
        // The stitched image then takes the same save and editor-or-clipboard path as a still
        // capture.
        Finish(res.Image, "scroll");
    }

    private void DoVideo(PickResult p)
    {
        Directory.CreateDirectory(_videoDir);
        var path = Path.Combine(_videoDir, $"record-{DateTime.Now:yyyyMMdd-HHmmss}.mp4");
        // Records at RecordOptions' defaults (30 fps, 6,000,000 bit/s); the cursor follows the pick
        // and system audio the saved setting.
        using var rec = new Mp4Recorder(new RecordOptions(p.Area, path, Cursor: p.Cursor, SystemAudio: _s.Audio));
        using var bar = new RecordBar(p.Area);
        rec.Start();
        bar.Show();
        RecordResult? res = null;
        // Each bar tick shows the recorder's elapsed seconds and queue depth.
        bar.Tick += () => bar.SetElapsed(rec.ElapsedSeconds, rec.QueueDepth);
        // Loops until the user asks to stop or the recorder stops running on its own, pumping
        // messages every 30 ms so the bar keeps working.
        while (!bar.StopRequested && rec.IsRunning) { Application.DoEvents(); Thread.Sleep(30); }
        bar.SetStopping();
        // Stop runs on a worker because finishing the file can take time; the loop below keeps the
        // UI pumping meanwhile.
        var t = Task.Run(() => res = rec.Stop());
        while (!t.IsCompleted) { Application.DoEvents(); Thread.Sleep(30); }
        bar.Close();
        // A failed Stop is unwrapped to its base exception, so Guarded shows that message rather
        // than the AggregateException wrapper's.
        if (t.IsFaulted) throw t.Exception!.GetBaseException();
        _tray.ShowBalloonTip(3000, "Mivozo", $"Saved {Path.GetFileName(res!.Path)} ({res.Seconds:F0}s, {res.Engine})", ToolTipIcon.Info);
    }

    // ----------------------------------------------------------------- library

    internal void RefreshLibrary()
    {
        // The list is rebuilt from scratch on every call; only thumbnails are reused, through
        // _thumbCache.
        var items = Library.Recent(60, true, true);
        _lib.BeginUpdate();
        _lib.Items.Clear();
        foreach (var fi in items)
        {
            var cacheKey = fi.FullName + fi.LastWriteTimeUtc.Ticks;
            if (!_thumbCache.TryGetValue(cacheKey, out var idx))
            {
                _thumbs.Images.Add(Library.Thumb(fi, 176, 108));
                // A newly added image always sits in the last slot of the list.
                idx = _thumbs.Images.Count - 1;
                _thumbCache[cacheKey] = idx;
            }
            var when = fi.LastWriteTime.ToString("MM-dd HH:mm");
            // The caption is the local modified month-day and hour:minute followed by the
            // extension without its dot. Tag holds the full path that SelectedPath reads.
            _lib.Items.Add(new ListViewItem($"{when}  {fi.Extension.TrimStart('.')}", idx) { Tag = fi.FullName });
        }
        _lib.EndUpdate();
        // The empty-state label covers the list only when there are no items.
        _libEmpty.Visible = items.Count == 0;
    }

    private void DrawLibItem(object? s, DrawListViewItemEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var b = e.Bounds;
        // Centres the 176x108 thumbnail horizontally in the item bounds; a 200 px wide item puts
        // it (200 - 176) / 2 = 12 px in.
        var r = new Rectangle(b.X + (b.Width - 176) / 2, b.Y + 4, 176, 108);
        var sel = e.Item.Selected;
        var hot = (e.State & ListViewItemStates.Hot) != 0;
        using (var back = new SolidBrush(Theme.Dark)) g.FillRectangle(back, b);
        if (sel || hot)
        {
            using var fill = new SolidBrush(sel ? Color.FromArgb(70, Theme.Accent) : Theme.Panel);
            var card = Rectangle.Inflate(r, 5, 5);
            // The card extends 30 px below the thumbnail, so the highlight also covers the
            // caption.
            card.Height = r.Height + 30;
            using var path = Theme.Round(card, 8);
            g.FillPath(fill, path);
        }
        // The thumbnail is drawn only when the item's index points inside the image list.
        if (e.Item.ImageIndex >= 0 && e.Item.ImageIndex < _thumbs.Images.Count)
            g.DrawImage(_thumbs.Images[e.Item.ImageIndex], r);
        using var pen = new Pen(sel ? Theme.Accent : Theme.Border, sel ? 2.5f : 1f);
        g.DrawRectangle(pen, r);
        TextRenderer.DrawText(g, e.Item.Text, Font,
            new Rectangle(b.X, r.Bottom + 3, b.Width, 20),
            sel ? Color.White : Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Returns null when nothing is selected or the Tag is not a string.
    /// </summary>
    private string? SelectedPath() => _lib.SelectedItems.Count > 0 ? _lib.SelectedItems[0].Tag as string : null;

    private void OpenSelected()
    {
        var p = SelectedPath(); if (p is null) return;
        // Videos open in the shell's default player; images open in the editor.
        if (Library.IsVideo(p))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p) { UseShellExecute = true });
        else
        {
            var ed = new EditorForm(Library.LoadImage(p), Path.GetFileName(p));
            ed.Show();
        }
    }

    private void CopySelected()
    {
        // Only images are copied; a video selection does nothing.
        var p = SelectedPath(); if (p is null || Library.IsVideo(p)) return;
        using var bmp = Library.LoadImage(p);
        Clipboard.SetImage(bmp);
    }

    private void DeleteSelected()
    {
        var p = SelectedPath(); if (p is null) return;
        if (MessageBox.Show("Delete " + Path.GetFileName(p) + "?", "Mivozo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // A failed delete is reported, and the list is refreshed either way.
        try { File.Delete(p); } catch (Exception ex) { MessageBox.Show(ex.Message); }
        RefreshLibrary();
    }

    protected override void Dispose(bool disposing)
    {
        // Disposing the tray icon removes it from the notification area.
        if (disposing) { _prtscRetry.Dispose(); _tray.Dispose(); }
        base.Dispose(disposing);
    }
}
