using System.Drawing;
using System.Windows.Forms;

namespace Mivozo.App;

/// <summary>Tiny "Scrolling… (Esc to stop)" pill shown while scroll-capture runs, so the user knows
/// what's happening. It sits just above the capture region, inside the monitor's work area. Esc cancels.</summary>
public sealed class ScrollHud : Form {
    readonly Label _l = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White };
    public event Action Cancelled;

    public ScrollHud(Rectangle area) {
        FormBorderStyle = FormBorderStyle.None; TopMost = true; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
        BackColor = Theme.Panel; Size = new Size(360, 40);
        var wa = Screen.FromRectangle(area).WorkingArea;
        Location = new Point(Math.Clamp(area.X + area.Width / 2 - Width / 2, wa.Left, wa.Right - Width), Math.Max(wa.Top + 4, area.Top - Height - 8));
        Controls.Add(_l);
        _l.Text = "Scrolling… (Esc to stop)";
        KeyPreview = true;
        // KeyPreview lets Esc reach the form even when the label would get the key, but only while
        // the pill holds focus.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Cancelled?.Invoke(); };
        Load += (_, _) => Core.WindowFinder.ExcludeFromCapture(Handle);
    }
    protected override bool ShowWithoutActivation => true;
    /// <summary>Progress text from the worker thread.</summary>
    public void Report(string s) { if (IsHandleCreated) BeginInvoke(() => _l.Text = s + "   (Esc to stop)"); }
}
