using System.Drawing;
using System.Windows.Forms;

namespace Mivozo.App;

/// <summary>Big 3-2-1 countdown over the region so the mouse leaves it (or the user prepares) and the
/// overlay itself — excluded from capture anyway — is the last thing on screen before recording starts.</summary>
public sealed class CountdownForm : Form {
    readonly Label _l = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, Font = new Font("Segoe UI", 54, FontStyle.Bold) };

    CountdownForm(Rectangle area) {
        FormBorderStyle = FormBorderStyle.None; TopMost = true; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
        BackColor = Theme.Panel; Size = new Size(140, 120); Opacity = .9;
        // Centers a 140x120 box on the area by subtracting half its own size, e.g. area at X 100
        // width 800 puts the left edge at 100 + 400 - 70 = 430.
        Location = new Point(area.X + area.Width / 2 - Width / 2, area.Y + area.Height / 2 - Height / 2);
        Controls.Add(_l);
        Load += (_, _) => Core.WindowFinder.ExcludeFromCapture(Handle);
    }
    protected override bool ShowWithoutActivation => true;

    /// <summary>Shows N..1, returns when done (caller then starts recording).</summary>
    public static void Run(Rectangle area, int seconds) {
        using var f = new CountdownForm(area);
        f.Show();
        // Zero or negative seconds skips the loop, so the form flashes and closes at once.
        for (int i = seconds; i > 0; i--) {
            f._l.Text = i.ToString();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Pumps messages between short sleeps so the digit repaints and the form stays
            // responsive while the call blocks the UI thread for a full second.
            while (sw.ElapsedMilliseconds < 1000) { Application.DoEvents(); Thread.Sleep(15); }
        }
        f.Close();
        Application.DoEvents();
        Thread.Sleep(180); // let the overlay actually leave the screen before frame #1
    }
}
