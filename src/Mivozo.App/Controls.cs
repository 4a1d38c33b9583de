/*
 * Hand-painted WinForms controls built on one hover-tracking base. HotControl turns on double
 * buffering and redraw-on-resize, and keeps a Hot flag that mouse enter and leave set, repainting
 * on each change. ModeTab, CaptureButton, OptionTile and PillButton derive from it and draw
 * everything in OnPaint from their own fields plus Hot. Their property setters call Invalidate, so
 * a change shows on the next paint. SeaRenderer is separate: a ToolStrip renderer that feeds Theme
 * colours through a nested colour table and picks item text colour by enabled state.
 */
using System.Drawing.Drawing2D;

namespace Mivozo.App;

/// <summary>Base for the hand-painted buttons: hover & press handling.</summary>
abstract class HotControl : Control
{
    /// <summary>
    /// True only between mouse enter and leave; subclasses read it in OnPaint to pick hover
    /// colours.
    /// </summary>
    protected bool Hot;

    protected HotControl()
    {
        // Every OnPaint clears and redraws the whole control, so double buffering keeps that from
        // flickering.
        DoubleBuffered = true;
        // ResizeRedraw repaints the whole control on resize, which the Width/Height-based layouts
        // need. SupportsTransparentBackColor lets subclasses set BackColor to Transparent;
        // WinForms throws without it.
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor,
                 true);
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Base handlers run after the state change so subscribers see the updated Hot value.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { Hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { Hot = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Repaints on enable or disable because OptionTile draws disabled tiles in muted colours
    /// without the switch.
    /// </summary>
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
}

/// <summary>Left-side capture tab: icon + caption, accent bar when selected.</summary>
sealed class ModeTab : HotControl
{
    readonly string _glyph;
    public CaptureMode Mode { get; }
    bool _sel;
    public bool Selected
    {
        get => _sel;
        // Repaints on every assignment, even when the value is unchanged.
        set { _sel = value; Invalidate(); }
    }

    public ModeTab(CaptureMode m, string glyph, string text)
    {
        Mode = m;
        _glyph = glyph;
        Text = text;
        // The 44 px height sets the accent bar length and the vertical centring below.
        Size = new Size(176, 44);
        Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Background priority: selected panel colour first, then the hover colour, then the dark
        // default.
        g.Clear(_sel ? Theme.Panel : (Hot ? Color.FromArgb(17, 46, 49) : Theme.Dark));
        if (_sel)
            using (var b = new SolidBrush(Theme.Accent))
                g.FillRectangle(b, 0, 8, 4, Height - 16);
        var fg = _sel ? Color.White : (Hot ? Theme.Text : Theme.Muted);
        // The glyph sits in a 34 px column from x 14. When selected it takes Record for Video mode
        // and Accent otherwise; unselected it shares the caption colour.
        using (var f = new Font("Segoe UI Symbol", 14f))
            TextRenderer.DrawText(g, _glyph, f, new Rectangle(14, 0, 34, Height), _sel ? (Mode == CaptureMode.Video ? Theme.Record : Theme.Accent) : fg,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        // The caption starts at x 54, 6 px past the glyph column's right edge at 48.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(54, 0, Width - 54, Height), fg,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
    }
}

/// <summary>The big red round capture button.</summary>
sealed class CaptureButton : HotControl
{
    CaptureMode _mode;
    /// <summary>
    /// Set by any mouse button; it only changes the dark end of the gradient.
    /// </summary>
    bool _down;
    /// <summary>
    /// The mode picks the body colour, the lens glyph and the caption, so every change repaints.
    /// </summary>
    public CaptureMode Mode { get => _mode; set { _mode = value; Invalidate(); } }

    public CaptureButton()
    {
        Size = new Size(140, 140);
        BackColor = Color.Transparent;
        Text = "Capture";
    }

    protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var col = _mode == CaptureMode.Video ? Theme.Record : Theme.Accent;
        // Hover raises the light end from 0.15 to 0.35, and a press deepens the dark end from 0.05
        // to 0.25.
        var light = Hot ? ControlPaint.Light(col, 0.35f) : ControlPaint.Light(col, 0.15f);
        var dark = _down ? ControlPaint.Dark(col, 0.25f) : ControlPaint.Dark(col, 0.05f);
        // Width - 9 leaves room for the halo drawn 3 px outside this rectangle plus a 1 px margin
        // on a 140 px button.
        var r = new Rectangle(4, 4, Width - 9, Height - 9);
        // The halo is filled first with alpha 60 when hot and 32 otherwise; the body then covers
        // all of it except a 3 px rim.
        using (var halo = new SolidBrush(Color.FromArgb(Hot ? 60 : 32, col)))
            g.FillEllipse(halo, Rectangle.Inflate(r, 3, 3));
        // A 90° gradient runs from light at the top to dark at the bottom.
        using (var br = new LinearGradientBrush(r, light, dark, 90f))
            g.FillEllipse(br, r);
        using (var ring = new Pen(Color.FromArgb(150, Color.White), 3))
            g.DrawEllipse(ring, Rectangle.Inflate(r, -12, -12));

        // camera lens glyph
        var lens = Rectangle.Inflate(r, -50, -50);
        // On a 140 px button r is 131 px wide, so the lens is 31 px (y 54). Moving it up 16 px to
        // y 38 ends it at 69, above the caption starting at y 76.
        lens.Offset(0, -16);
        if (_mode == CaptureMode.Video)
        {
            g.FillEllipse(Brushes.White, lens);      // record dot
        }
        else
        {
            using (var pen = new Pen(Color.White, 3))
            {
                g.DrawEllipse(pen, lens);
                g.FillEllipse(Brushes.White, Rectangle.Inflate(lens, -6, -6));
            }
        }
        using var f = new Font("Segoe UI", 12.5f, FontStyle.Bold);
        // The caption comes from the mode, not from the Text property.
        TextRenderer.DrawText(g,
            _mode == CaptureMode.Video ? "Record" : (_mode == CaptureMode.Text ? "Grab Text" : "Capture"),
            f, new Rectangle(0, Height / 2 + 6, Width, 26), Color.White, TextFormatFlags.HorizontalCenter);
    }
}

/// <summary>"Left  mouse click" option tile — icon, caption, value, toggle.</summary>
sealed class OptionTile : HotControl
{
    readonly string _glyph;
    bool _on;
    /// <summary>
    /// Info tiles show a value only: no hover highlight and no on/off switch.
    /// </summary>
    public bool Info { get; init; }   // not a setting
    string _value = "";
    public string Value { get => _value; set { _value = value; Invalidate(); } }
    /// <summary>
    /// Only the setter redraws; clicks do not flip it here.
    /// </summary>
    public bool On { get => _on; set { _on = value; Invalidate(); } }

    public OptionTile(string title, string glyph, string value)
    {
        Text = title;
        _glyph = glyph;
        _value = value;
        // Fixed 106×150; the offsets below (10, 36, 96, Height − 18) assume this size.
        Size = new Size(106, 150);
        Margin = new Padding(0, 0, 8, 0);
        BackColor = Color.Transparent;
        Font = new Font("Segoe UI", 9f);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Insetting by 1 and shrinking by 3 keeps the border pen, up to 1.6 px, inside the bounds.
        var r = new Rectangle(1, 1, Width - 3, Height - 3);
        using (var path = Theme.Round(r, 10))
        {
            // Disabled and Info tiles always use the plain fill so hover never highlights them.
            using (var fill = new SolidBrush(Info || !Enabled ? Theme.PanelLight : (Hot ? Color.FromArgb(36, 88, 91) : Theme.PanelLight)))
                g.FillPath(fill, path);
            // The border thickens only when the tile is hovered, enabled and not Info.
            using var pen = new Pen(Info || !Enabled ? Theme.Border : (Hot ? Theme.Accent : Theme.Border), Hot && Enabled && !Info ? 1.6f : 1f);
            g.DrawPath(pen, path);
        }
        // caption
        var fg = Enabled ? Theme.Muted : Color.FromArgb(80, 120, 118);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(0, 10, Width, 18), fg, TextFormatFlags.HorizontalCenter);
        // icon chip
        var chip = new Rectangle(Width / 2 - 24, 36, 48, 48);
        // The accent tint needs both On and Enabled, so a disabled tile looks off even while On is
        // true.
        using (var fill = new SolidBrush(_on && Enabled ? Color.FromArgb(60, Theme.Accent) : Color.FromArgb(40, 0, 0, 0)))
            g.FillEllipse(fill, chip);
        using (var f = new Font("Segoe UI Symbol", 18f))
            TextRenderer.DrawText(g, _glyph, f, chip, _on && Enabled ? Theme.AccentHot : fg,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        // value
        using (var f = new Font("Segoe UI", 9.5f, FontStyle.Bold))
        {
            // Wraps inside a 40 px tall band from y 96 with 4 px side margins.
            TextRenderer.DrawText(g, _value, f, new Rectangle(4, 96, Width - 8, 40),
                Enabled ? Color.White : fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
            // on/off switch
            if (!Info && Enabled)
            {
                // A 28×10 track centred horizontally, 18 px above the bottom: y 132 on a 150 px
                // tile.
                var sw = new Rectangle(Width / 2 - 14, Height - 18, 28, 10);
                using (var path = Theme.Round(sw, 5))
                using (var fill = new SolidBrush(_on ? Theme.Accent : Theme.Border))
                    g.FillPath(fill, path);
                // The 10 px knob sits at the right end when on (sw.Right - 10) and the left end
                // when off.
                g.FillEllipse(Brushes.White, _on ? sw.Right - 10 : sw.X, sw.Y, 10, 10);
            }
        }
    }
}

/// <summary>Sea-green menus.</summary>
sealed class SeaRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// Colours come from SeaColors; items drawn by the base renderer take their other colours from
    /// the default professional table.
    /// </summary>
    public SeaRenderer() : base(new SeaColors()) { RoundedEdges = false; }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Sets the colour before calling the base, so the base draws with it.
        e.TextColor = e.Item.Enabled ? Theme.Text : Theme.Muted;
        base.OnRenderItemText(e);
    }

    sealed class SeaColors : ProfessionalColorTable
    {
        /// <summary>
        /// Filling all three image-margin stops with Panel removes the margin gradient strip.
        /// </summary>
        public override Color ToolStripDropDownBackground => Theme.Panel;
        public override Color ImageMarginGradientBegin => Theme.Panel;
        public override Color ImageMarginGradientMiddle => Theme.Panel;
        public override Color ImageMarginGradientEnd => Theme.Panel;
        public override Color MenuBorder => Theme.Border;
        public override Color MenuItemBorder => Theme.Accent;
        /// <summary>
        /// Hovered or selected menu items fill with AccentDeep, framed by the Accent item border.
        /// </summary>
        public override Color MenuItemSelected => Theme.AccentDeep;
        public override Color SeparatorDark => Theme.Border;
        public override Color SeparatorLight => Theme.Panel;
    }
}

/// <summary>Screenshot / Video files / Text flyout buttons.</summary>
sealed class PillButton : HotControl
{
    readonly Color _fill;
    readonly string _glyph;
    /// <summary>
    /// The height is fixed at 34 px; only the width varies, 120 px by default.
    /// </summary>
    public PillButton(string glyph, string text, Color fill, int width = 120)
    {
        _glyph = glyph;
        Text = text;
        _fill = fill;
        Size = new Size(width, 34);
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Width − 1 and Height − 1 keep the rounded path's right and bottom edges inside the
        // client area.
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var path = Theme.Round(r, 8))
        using (var b = new SolidBrush(Hot ? ControlPaint.Light(_fill, 0.25f) : _fill))
            g.FillPath(b, path);
        // NoPrefix keeps '&' in captions literal instead of turning it into a mnemonic underline.
        var fmt = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix;
        // An empty caption means a glyph-only button, drawn with a larger symbol font.
        if (Text.Length == 0)
        {
            // A glyph-only button uses a larger bold symbol font and ignores the control Font.
            using var f = new Font("Segoe UI Symbol", 13f, FontStyle.Bold);
            TextRenderer.DrawText(g, _glyph, f, r, Color.White, fmt);
        }
        else
            TextRenderer.DrawText(g, _glyph.Length > 0 ? _glyph + "  " + Text : Text, Font, r, Color.White, fmt);
    }
}
