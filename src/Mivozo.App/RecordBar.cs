using System.Drawing;
using System.Windows.Forms;

namespace Mivozo.App;

/// <summary>Small always-on-top panel shown while recording: elapsed time, Stop, and a danger mark near the limit.</summary>
public sealed class RecordBar : Form {
    readonly Label _lbl = new() { AutoSize = false, Dock = DockStyle.Left, Width = 130, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, Font = new Font("Segoe UI", 11, FontStyle.Bold) };
    readonly System.Windows.Forms.Timer _t = new() { Interval = 250 };
    public bool StopRequested { get; private set; }
    public event Action Tick;

    public RecordBar(Rectangle area) {
        FormBorderStyle = FormBorderStyle.None; TopMost = true; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
        BackColor = Theme.Panel;
        Size = new Size(230, 44);
        // sit just above the top edge of the recorded region, inside its monitor's work area
        var wa = Screen.FromRectangle(area).WorkingArea;
        // Centered horizontally but clamped to the work area, and never above its top plus 4 px,
        // so a region touching the top edge pushes the bar over it rather than off screen.
        Location = new Point(Math.Clamp(area.X + area.Width / 2 - Width / 2, wa.Left, wa.Right - Width), Math.Max(wa.Top + 4, area.Top - Height - 8));

        var stop = new Button { Text = "■ Stop", Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Theme.Record };
        stop.Click += (_, _) => StopRequested = true;
        Controls.Add(stop);
        Controls.Add(_lbl);
        _lbl.Text = "● 00:00";

        // The bar only raises Tick every 250 ms; the owner decides what elapsed time and queue depth
        // to show via SetElapsed.
        _t.Tick += (_, _) => Tick?.Invoke();
        _t.Start();
        Load += (_, _) => Core.WindowFinder.ExcludeFromCapture(Handle);
        KeyPreview = true;
        // Esc works only when the bar has focus, since it shows without activation.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) StopRequested = true; };
    }
    public void SetElapsed(double seconds, int queueDepth) =>
        _lbl.Text = $"● {(int)(seconds / 60):00}:{(int)seconds % 60:00}" + (queueDepth >= 6 ? " !" : "");
    public void SetStopping() => _lbl.Text = "saving…";
    protected override bool ShowWithoutActivation => true;
    protected override void Dispose(bool disposing) { if (disposing) _t.Dispose(); base.Dispose(disposing); }
}
