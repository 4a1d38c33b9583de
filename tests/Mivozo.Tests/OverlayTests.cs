extern alias app;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using app::Mivozo.App;
using Xunit;

namespace Mivozo.Tests;

/// <summary>
/// The selection overlay driven by real pointer input (XTest through the Windows API stand-in) and
/// keys, for the rules the app's own self-test leaves out.
/// </summary>
[Collection("Screen")]
public class OverlayTests
{
    [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] static extern void mouse_event(uint flags, int dx, int dy, uint data, nint extra);

    static bool WaitFor(Func<bool> cond, int ms = 5000)
    {
        var sw = Stopwatch.StartNew();
        while (!cond()) { if (sw.ElapsedMilliseconds > ms) return false; Thread.Sleep(30); }
        return true;
    }

    [Fact]
    public void A_drag_up_and_left_selects_from_release_to_press_and_Enter_confirms_the_modes_action()
    {
        var t = Task.Run(() =>
        {
            WaitFor(() => SelectionOverlay.Current?.Visible == true);
            Thread.Sleep(400);
            SetCursorPos(800, 600); Thread.Sleep(120);
            mouse_event(2, 0, 0, 0, 0); Thread.Sleep(60);
            for (int i = 1; i <= 10; i++) { SetCursorPos(800 - 50 * i, 600 - 30 * i); Thread.Sleep(40); }
            mouse_event(4, 0, 0, 0, 0); Thread.Sleep(80);
            WaitFor(() => SelectionOverlay.Current?.ButtonScreenRects().Count > 0);
            // D wraps from 10 s back to none; I is no action of the Text mode.
            SendKeys.SendWait("d"); Thread.Sleep(80);
            SendKeys.SendWait("i"); Thread.Sleep(80);
            SendKeys.SendWait("{ENTER}");
            // A stuck overlay fails the test instead of hanging the run.
            if (!WaitFor(() => SelectionOverlay.Current == null) && SelectionOverlay.Current is { } o) o.BeginInvoke(new Action(o.Close));
        });
        var r = SelectionOverlay.Pick(CaptureMode.Text, true, 10);
        t.Wait();
        Assert.Equal(new PickResult(new Rectangle(300, 300, 500, 300), CaptureAction.Text, true, 0), r);
    }
}
