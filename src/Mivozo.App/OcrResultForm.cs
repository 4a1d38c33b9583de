/*
 * Shows a private copy of a captured bitmap above its OCR text, which is editable, and starts
 * recognition on the thread pool when the form is first shown, when the device choice changes and
 * after a model download. Each run replaces a shared CancellationTokenSource. Its continuation
 * reaches the UI thread only while that token is uncancelled, so results from superseded runs are
 * dropped. A non-empty result is copied to the clipboard straight away. When the local model is
 * missing, a banner offers to download it. After the download the service is reset and recognition
 * runs again.
 */
using System.Drawing;
using System.Windows.Forms;
using Mivozo.Core.Ocr;

namespace Mivozo.App;

/// <summary>The OCR result: the captured image on top, the recognized text editable below,
/// Copy / Copy & close, a Run-on (NPU/GPU/CPU) selector, and — when the local model isn't installed —
/// a banner with a Download button.</summary>
public sealed class OcrResultForm : Form {
    readonly Bitmap _img;
    readonly TextBox _text;
    readonly Label _info, _toast;
    readonly ComboBox _device;
    readonly Panel _banner;
    readonly Label _bannerText;
    readonly PillButton _download;
    /// <summary>
    /// Token of the most recent Run. Each new Run cancels and replaces it, and closing the form
    /// cancels it.
    /// </summary>
    CancellationTokenSource _cts;
    /// <summary>
    /// Set for the length of a download so a second click on Download returns at once.
    /// </summary>
    bool _downloading;

    internal OcrResult Result { get; private set; }
    /// <summary>
    /// Task of the latest run's continuation. It completes once the UI update has been queued, not
    /// once it has run.
    /// </summary>
    internal Task Running { get; private set; }

    public static OcrResultForm ShowFor(Bitmap image, IWin32Window owner = null) {
        // The form disposes its bitmap on close, so it works on a clone and leaves the caller's
        // image alone.
        var f = new OcrResultForm((Bitmap)image.Clone());
        if (owner is not null) f.Show(owner); else f.Show();
        f.Activate();
        return f;
    }

    OcrResultForm(Bitmap img) {
        _img = img;
        Text = "Grab Text – Mivozo";
        Width = 860; Height = 560; MinimumSize = new(560, 380);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Dark;                         // the app's dark background
        ForeColor = Theme.Text;
        Font = new Font("Segoe UI", 9.5f);
        KeyPreview = true;
        Theme.StyleTitleBar(this);

        _text = new TextBox {
            Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None, BackColor = Theme.Dark, ForeColor = Theme.Text,
            Font = new Font("Leelawadee UI", 11.5f), AcceptsReturn = true, WordWrap = true,
        };
        _info = new Label { Dock = DockStyle.Fill, ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        // status toast, shown in the button row
        _toast = new Label { Dock = DockStyle.Right, Width = 200, ForeColor = Theme.AccentHot, TextAlign = ContentAlignment.MiddleLeft };

        // --- the capture
        var card = new PictureBox { Dock = DockStyle.Top, Height = Math.Clamp(img.Height, 60, 170),
                                    Image = _img, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.Canvas };

        // --- info strip + device selector
        var head = new Panel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(18, 6, 14, 6) };
        _device = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 96, FlatStyle = FlatStyle.Flat, BackColor = Theme.PanelLight, ForeColor = Theme.Text };
        _device.Items.AddRange(new object[] { "Auto", "NPU", "GPU", "CPU" });
        // The index and OcrDevice are cast into each other, so the item order must match the
        // enum's values.
        _device.SelectedIndex = (int)Settings.Current.OcrDevice;
        // The handler is attached after the initial SelectedIndex is set, so filling in the saved
        // choice does not start a second Run.
        _device.SelectedIndexChanged += (_, _) => {
            Settings.Current.OcrDevice = (OcrDevice)_device.SelectedIndex;
            Settings.Current.Save();
            OcrService.Device = Settings.Current.OcrDevice;
            Run();
        };
        var devLabel = new Label { Text = "Run on", ForeColor = Theme.Muted, TextAlign = ContentAlignment.MiddleLeft };
        _info.Anchor = AnchorStyles.Left | AnchorStyles.Right; _info.Location = new(0, 14); _info.Width = 470;
        devLabel.Location = new(480, 14); devLabel.Height = 20;
        _device.Location = new(538, 11);
        head.Controls.Add(_info); head.Controls.Add(devLabel); head.Controls.Add(_device);
        // Keeps the selector 14 px from the right edge and its label 6 px to the selector's left.
        head.Resize += (_, _) => { _device.Left = head.ClientSize.Width - _device.Width - 14; devLabel.Left = _device.Left - devLabel.Width - 6; };

        // --- model banner (hidden when installed)
        _banner = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.FromArgb(0xDF, 0xEA, 0xD6), Padding = new Padding(18, 6, 10, 6), Visible = false };
        _bannerText = new Label { Dock = DockStyle.Fill, ForeColor = Theme.Text, TextAlign = ContentAlignment.MiddleLeft };
        _download = new PillButton("⤓", "Download", Theme.Accent, 138) { Dock = DockStyle.Right, Height = 32 };
        _banner.Controls.Add(_bannerText); _banner.Controls.Add(_download);
        _download.Click += async (_, _) => await DownloadModel();

        // --- text editor
        var editorHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 14, 14, 8), BackColor = Theme.Dark };
        editorHost.Controls.Add(_text);

        // --- button row
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.RightToLeft,
                                            BackColor = Theme.Panel, Padding = new Padding(0, 12, 14, 0) };
        var close = new PillButton("", "Close",        Theme.PanelLight) { Margin = new Padding(8, 0, 0, 0) };
        var both  = new PillButton("", "Copy & close", Theme.AccentDeep) { Margin = new Padding(8, 0, 0, 0) };
        var copy  = new PillButton("⧉", "Copy",        Theme.Accent)     { Margin = new Padding(8, 0, 0, 0) };
        close.Click += (_, _) => Close();
        copy.Click  += (_, _) => CopyText();
        both.Click  += (_, _) => { CopyText(); Close(); };
        buttons.Controls.AddRange(new Control[] { close, both, copy, _toast });
        // The toast is added last in the right-to-left flow, so it appears to the left of Copy.
        _toast.Dock = DockStyle.None; _toast.Height = 36; _toast.Width = 280;

        Controls.Add(editorHost);   // left with Fill → everything between the two bands
        Controls.Add(_banner);
        Controls.Add(card);
        // The last-added control docks first, so the button row takes the bottom, and head, card
        // and banner then stack downward from the top.
        Controls.Add(head);
        Controls.Add(buttons);
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        // The banner check and the first recognition wait until the form is on screen.
        Shown += (_, _) => { UpdateBanner(); Run(); };
        FormClosed += (_, _) => { _cts?.Cancel(); _img.Dispose(); };
    }

    void UpdateBanner() {
        var installed = OcrService.LocalModelInstalled;
        // While a download runs, this hides the banner. DownloadModel sets it visible itself so
        // the progress text stays shown.
        _banner.Visible = !installed && !_downloading;
        if (!installed) {
            // Integer division truncates the size, so 52,428,800 bytes reads as 50 MB.
            _bannerText.Text = WindowsOcrEngine.IsAvailable
                ? $"Using Windows OCR ({string.Join(", ", WindowsOcrEngine.Languages)}) — no Thai. Download the local Thai + English model ({OcrModelStore.DownloadSize / 1024 / 1024} MB, runs on NPU/GPU/CPU)."
                : $"Text recognition needs the local Thai + English model ({OcrModelStore.DownloadSize / 1024 / 1024} MB, runs on NPU/GPU/CPU).";
        }
        // The device selector stays disabled until the local model is installed.
        _device.Enabled = OcrService.LocalModelInstalled;
    }

    void Run() {
        _cts?.Cancel();
        // The lambdas capture this local, so they test this run's token rather than whichever one
        // _cts holds later.
        var cts = _cts = new CancellationTokenSource();
        _text.Text = "Reading text…"; _text.ForeColor = Theme.Muted;
        _info.Text = "Starting the OCR engine…";
        // If the token is cancelled before the work starts, the task ends cancelled and the
        // continuation returns at its first check.
        Running = Task.Run(() => OcrService.Recognize(_img, cts.Token), cts.Token).ContinueWith(t => {
            // Runs on the thread pool, so UI changes go through BeginInvoke; a disposed form is
            // skipped, and one closed after this check has no handle left, so its BeginInvoke
            // throws and the result is dropped.
            if (cts.IsCancellationRequested || IsDisposed) return;
            try { BeginInvoke(() => {
                // A Run started while this callback was queued has cancelled it.
                if (cts.IsCancellationRequested) return;
                if (t.IsFaulted) {
                    // GetBaseException unwraps the AggregateException so the innermost message is
                    // shown.
                    var msg = t.Exception.GetBaseException().Message;
                    _text.Text = msg; _text.ForeColor = Theme.Record;
                    _info.Text = "OCR failed";
                    return;
                }
                var r = Result = t.Result;
                _text.ForeColor = Theme.Text;
                // With zero lines the box is cleared rather than left with whatever Text holds.
                _text.Text = r.Lines.Count == 0 ? "" : r.Text;
                // Shows, for example, "engine • device • 123 ms • 4 line(s)". F0 rounds the
                // milliseconds to a whole number.
                _info.Text = $"{r.Engine}  •  {r.Device}  •  {r.Elapsed.TotalMilliseconds:F0} ms  •  {r.Lines.Count} line(s)";
                if (r.Lines.Count == 0) _info.Text += "  —  no text found";
                else CopyText(auto: true);          // copy as soon as it's ready — no click needed
            }); } catch (InvalidOperationException) { }
        }, TaskScheduler.Default);
    }

    void CopyText(bool auto = false) {
        // A manual copy with a selection takes only the selected text. The automatic copy always
        // takes the whole box.
        var s = _text.SelectionLength > 0 && !auto ? _text.SelectedText : _text.Text;
        // Clipboard.SetText rejects empty strings, and whitespace-only text is skipped as well.
        if (string.IsNullOrWhiteSpace(s)) return;
        // SetText throws when another process holds the clipboard open, which leads to the retry
        // message.
        try { Clipboard.SetText(s); Toast(auto ? "✓ Copied to clipboard" : "✓ Copied"); }
        catch { Toast("Clipboard busy — try again"); }
    }

    void Toast(string s) {
        _toast.Text = s;
        // Each call gets its own timer, which blanks the label after 2.5 s and then disposes
        // itself.
        var t = new System.Windows.Forms.Timer { Interval = 2500 };
        t.Tick += (_, _) => { if (!_toast.IsDisposed) _toast.Text = ""; t.Dispose(); };
        t.Start();
    }

    async Task DownloadModel() {
        if (_downloading) return;
        _downloading = true; _banner.Visible = true; _download.Enabled = false;
        try {
            // A Progress created on the UI thread posts its callbacks back to that thread. For
            // example, 5,242,880 of 20,971,520 bytes shows 25% (5120 / 20480 KB). Math.Max keeps a
            // zero total from dividing by zero.
            var p = new Progress<(long done, long total)>(x =>
                _bannerText.Text = $"Downloading model… {x.done * 100 / Math.Max(1, x.total)}%  ({x.done / 1024} / {x.total / 1024} KB)");
            await OcrService.Models.DownloadAsync(p);
            // Resets the service so the next recognition picks up the newly installed model.
            OcrService.Reset();
            _downloading = false; UpdateBanner();
            Run();                                       // recognize again with the real engine
        } catch (Exception ex) {
            _downloading = false;
            _bannerText.Text = "Download failed: " + ex.Message;
            _download.Enabled = true;
        }
    }
}
