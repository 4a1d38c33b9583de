using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Mivozo.Core;

namespace Mivozo.App;

/// <summary>What the user picked: the area in screen coordinates, what to do with it, and the cursor/delay options.</summary>
public sealed record PickResult(Rectangle Area, CaptureAction Action, bool Cursor, int DelaySec);

/// <summary>Full-screen region picker over a frozen screenshot of the whole virtual screen. Drag selects an area,
/// the bottom-right handle resizes it, a drag inside moves it, a click without drag snaps to the window under the
/// point. The toolbar next to the selection (or I/V/S/T, C, D, Enter, Esc) picks what happens next.</summary>
public sealed class SelectionOverlay : Form {
    /// <summary>The self-tests switch this off so the overlay shows up in their screen captures.</summary>
    public static bool ExcludeFromCaptureEnabled { get; set; } = true;
    /// <summary>The overlay on screen right now, or null.</summary>
    public static SelectionOverlay? Current { get; private set; }

    enum DragKind { None, New, Move, Resize }
    static readonly int[] Delays = { 0, 3, 5, 10 };
    const int Grip = 8, Threshold = 4;

    readonly Rectangle _vs = CaptureTarget.FullScreen();
    readonly Bitmap _shot, _dim;
    readonly List<PillButton> _buttons = new();
    readonly PillButton _cursorBtn, _delayBtn;
    bool _cursor;
    int _delay;
    Rectangle _sel, _bar, _r0;   // client coordinates (= screen minus the virtual screen origin)
    Point _p0;
    DragKind _drag;
    bool _moved;
    PickResult? _result;

    SelectionOverlay(CaptureMode mode, bool cursor, int delaySec, Bitmap shot) {
        _cursor = cursor; _delay = delaySec; _shot = shot;
        FormBorderStyle = FormBorderStyle.None; TopMost = true; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
        Bounds = _vs; BackColor = Color.Black; Cursor = Cursors.Cross; DoubleBuffered = true; KeyPreview = true;
        Font = new Font("Segoe UI", 9.5f);
        // The dimmed copy is drawn everywhere; the selection shows the frozen shot at full brightness.
        _dim = new Bitmap(shot);
        using (var g = Graphics.FromImage(_dim))
        using (var b = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
            g.FillRectangle(b, 0, 0, _dim.Width, _dim.Height);

        // The actions the mode offers: All-in-One picks among image, video and scroll; the others have only their own.
        var actions = mode == CaptureMode.AllInOne
            ? new[] { CaptureAction.Image, CaptureAction.Video, CaptureAction.Scroll }
            : new[] { ModeAction(mode) };
        foreach (var a in actions) {
            var (glyph, fill) = a switch {
                CaptureAction.Image => ("▣", Theme.Accent), CaptureAction.Video => ("●", Theme.Record),
                CaptureAction.Scroll => ("⇕", Theme.AccentDeep), _ => ("Ŧ", Theme.AccentDeep),
            };
            Add(new PillButton(glyph, a.ToString(), fill, 88), a.ToString()).Click += (_, _) => Finish(a);
        }
        _cursorBtn = Add(new PillButton("➚", "", Theme.PanelLight, 112), "Cursor");
        _cursorBtn.Click += (_, _) => ToggleCursor();
        _delayBtn = Add(new PillButton("◷", "", Theme.PanelLight, 72), "Delay");
        _delayBtn.Click += (_, _) => StepDelay();
        Add(new PillButton("✕", "", Theme.PanelLight, 34), "Cancel").Click += (_, _) => Close();
        SyncOptions();

        KeyDown += (_, e) => {
            switch (e.KeyCode) {
                case Keys.Escape: Close(); break;
                case Keys.Enter: Finish(ModeAction(mode)); break;
                case Keys.I: Finish(CaptureAction.Image); break;
                case Keys.V: Finish(CaptureAction.Video); break;
                case Keys.S: Finish(CaptureAction.Scroll); break;
                case Keys.T: Finish(CaptureAction.Text); break;
                case Keys.C: ToggleCursor(); break;
                case Keys.D: StepDelay(); break;
                default: return;
            }
            e.Handled = true;
        };
        Load += (_, _) => { if (ExcludeFromCaptureEnabled) Core.WindowFinder.ExcludeFromCapture(Handle); };
        // Keys go to the foreground window: take the foreground and the focus as soon as the overlay is up.
        Shown += (_, _) => { SetForegroundWindow(Handle); Activate(); Focus(); };
    }

    /// <summary>Shows the overlay and blocks in its modal loop until the user confirms (the pick) or cancels (null).</summary>
    public static PickResult? Pick(CaptureMode mode, bool cursor, int delaySec) {
        // One GDI grab is the frozen backdrop, whatever the screen shows: Screenshot.Capture would wait
        // up to 1.5 s on a black screen, and the overlay would come up late.
        var vs = CaptureTarget.FullScreen();
        var buf = new byte[vs.Width * vs.Height * 4];
        using (var src = new GdiFrameSource(vs)) src.TryGrab(buf, false);
        using var shot = Screenshot.FromBgra(buf, vs.Width, vs.Height);
        using var f = new SelectionOverlay(mode, cursor, delaySec, shot);
        Current = f;
        try { f.ShowDialog(); }
        finally { Current = null; }
        // Under Mono the closed window leaves the screen only once messages are handled again, and the
        // caller captures the screen next.
        f.Dispose(); Application.DoEvents();
        return f._result;
    }

    /// <summary>The toolbar buttons on screen (none until an area is selected).</summary>
    public List<(string Name, Rectangle Rect)> ButtonScreenRects() =>
        // Built from the stored bounds, not the window handles, so a test thread may ask too.
        _buttons.Where(b => b.Visible).Select(b => (b.Name, new Rectangle(b.Left + _vs.X, b.Top + _vs.Y, b.Width, b.Height))).ToList();

    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hwnd);

    static CaptureAction ModeAction(CaptureMode m) => m switch {
        CaptureMode.Video => CaptureAction.Video, CaptureMode.Scroll => CaptureAction.Scroll,
        CaptureMode.Text => CaptureAction.Text, _ => CaptureAction.Image,
    };

    PillButton Add(PillButton b, string name) {
        b.Name = name; b.Visible = false;
        _buttons.Add(b); Controls.Add(b);
        return b;
    }

    bool HasSelection => _sel.Width > 0 && _sel.Height > 0;

    /// <summary>Ends the pick with this action, if the mode offers it and an area is selected; otherwise the key is ignored.</summary>
    void Finish(CaptureAction a) {
        if (!HasSelection || !_buttons.Any(b => b.Name == a.ToString())) return;
        _result = new PickResult(new Rectangle(_sel.X + _vs.X, _sel.Y + _vs.Y, _sel.Width, _sel.Height), a, _cursor, _delay);
        DialogResult = DialogResult.OK;
    }

    void ToggleCursor() { _cursor = !_cursor; SyncOptions(); }
    void StepDelay() { _delay = Delays[(Array.IndexOf(Delays, _delay) + 1) % Delays.Length]; SyncOptions(); }
    void SyncOptions() {
        _cursorBtn.Text = _cursor ? "Cursor on" : "Cursor off";
        _delayBtn.Text = _delay + "s";
        _cursorBtn.Invalidate(); _delayBtn.Invalidate();
    }

    // ------------------------------------------------------------------ mouse

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        _p0 = e.Location; _r0 = _sel; _moved = false;
        _drag = HasSelection && GripRect(_sel).Contains(e.Location) ? DragKind.Resize
            : _sel.Contains(e.Location) ? DragKind.Move : DragKind.New;
        ShowBar(false);
        Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (_drag != DragKind.None) DragTo(e.Location);
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        if (_drag == DragKind.None) return;
        DragTo(e.Location);
        // A click without a drag outside the selection snaps to the window under the point (the whole screen when none).
        if (!_moved && _drag == DragKind.New) {
            var screen = new Point(e.X + _vs.X, e.Y + _vs.Y);
            var w = Core.WindowFinder.At(screen, Handle);
            var r = w == null ? _vs : Rectangle.Intersect(w.Bounds, _vs);
            r.Offset(-_vs.X, -_vs.Y);
            SetSelection(r);
        }
        _drag = DragKind.None;
        Capture = false;
        ShowBar(HasSelection);
    }

    /// <summary>New: the area spans press to pointer. Move: the selection shifts by the drag delta, kept on screen.
    /// Resize: the bottom-right corner follows the pointer, the top-left stays.</summary>
    void DragTo(Point p) {
        int dx = p.X - _p0.X, dy = p.Y - _p0.Y;
        if (!_moved && Math.Abs(dx) < Threshold && Math.Abs(dy) < Threshold) return;
        _moved = true;
        SetSelection(_drag switch {
            DragKind.New => Rectangle.FromLTRB(Math.Min(_p0.X, p.X), Math.Min(_p0.Y, p.Y), Math.Max(_p0.X, p.X), Math.Max(_p0.Y, p.Y)),
            DragKind.Move => new Rectangle(Math.Clamp(_r0.X + dx, 0, Math.Max(0, ClientSize.Width - _r0.Width)),
                Math.Clamp(_r0.Y + dy, 0, Math.Max(0, ClientSize.Height - _r0.Height)), _r0.Width, _r0.Height),
            _ => Rectangle.FromLTRB(Math.Min(_r0.Left, _r0.Right + dx), Math.Min(_r0.Top, _r0.Bottom + dy),
                Math.Max(_r0.Left, _r0.Right + dx), Math.Max(_r0.Top, _r0.Bottom + dy)),
        });
    }

    void SetSelection(Rectangle r) {
        // Repaints only around the old and new selection (their labels and handles included); the first one
        // clears the hint, so everything.
        if (HasSelection) Invalidate(Rectangle.Inflate(Rectangle.Union(_sel, r), 40, 40)); else Invalidate();
        _sel = r;
    }

    static Rectangle GripRect(Rectangle sel) => new(sel.Right - Grip, sel.Bottom - Grip, Grip * 2, Grip * 2);

    /// <summary>Lays the toolbar out under the selection, right-aligned (above it, or inside it, when there is no room).</summary>
    void ShowBar(bool show) {
        Invalidate(Rectangle.Inflate(_bar, 2, 2));
        if (!show) { foreach (var b in _buttons) b.Visible = false; _bar = Rectangle.Empty; return; }
        const int pad = 6, gap = 6;
        int w = _buttons.Sum(b => b.Width + gap) - gap + pad * 2, h = 34 + pad * 2;
        int x = Math.Clamp(_sel.Right - w, 0, Math.Max(0, ClientSize.Width - w));
        int y = _sel.Bottom + 10 + h <= ClientSize.Height ? _sel.Bottom + 10
            : _sel.Top - 10 - h >= 0 ? _sel.Top - 10 - h : _sel.Bottom - 10 - h;
        _bar = new Rectangle(x, y, w, h);
        foreach (var b in _buttons) {
            b.Location = new Point(x + pad, y + pad);
            x += b.Width + gap;
            b.Visible = true;
        }
        Invalidate(Rectangle.Inflate(_bar, 2, 2));
    }

    // ------------------------------------------------------------------ paint

    protected override void OnPaintBackground(PaintEventArgs e) { }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        var clip = e.ClipRectangle;
        g.DrawImage(_dim, clip, clip, GraphicsUnit.Pixel);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (!HasSelection) {
            Pill(g, "Drag to select an area  •  click a window  •  Esc to cancel", new Point(ClientSize.Width / 2, 40), true);
            return;
        }
        g.DrawImage(_shot, _sel, _sel, GraphicsUnit.Pixel);
        using (var pen = new Pen(Theme.Accent, 2))
            g.DrawRectangle(pen, _sel.X - 1, _sel.Y - 1, _sel.Width + 1, _sel.Height + 1);
        var grip = new Rectangle(_sel.Right - 5, _sel.Bottom - 5, 10, 10);
        using (var fill = new SolidBrush(Theme.AccentHot)) g.FillRectangle(fill, grip);
        g.DrawRectangle(Pens.White, grip);
        // Size label above the top-left corner (inside it when the selection touches the top edge).
        Pill(g, $"{_sel.Width} × {_sel.Height}", new Point(_sel.X, _sel.Y >= 30 ? _sel.Y - 28 : _sel.Y + 4), false);
        if (!_bar.IsEmpty)
            using (var path = Theme.Round(_bar, 10))
            using (var fill = new SolidBrush(Color.FromArgb(235, Theme.Panel))) {
                g.FillPath(fill, path);
                using var pen = new Pen(Theme.Border);
                g.DrawPath(pen, path);
            }
    }

    /// <summary>A small dark label; at its top-left, or centred on the point.</summary>
    void Pill(Graphics g, string text, Point at, bool centred) {
        var size = TextRenderer.MeasureText(text, Font);
        var r = new Rectangle(centred ? at.X - size.Width / 2 - 10 : at.X, at.Y, size.Width + 20, 24);
        using (var path = Theme.Round(r, 8))
        using (var fill = new SolidBrush(Color.FromArgb(220, Theme.Panel)))
            g.FillPath(fill, path);
        TextRenderer.DrawText(g, text, Font, r, Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void Dispose(bool disposing) { if (disposing) _dim.Dispose(); base.Dispose(disposing); }
}
