using System;
using System.Collections.Generic;
using System.Drawing;

namespace Mivozo.Core;

public enum StitchResult { First, Appended, End, NoMatch }

/// <summary>
/// Stitches vertically scrolled frames: each new frame is compared per row segment (64-bit hash)
/// against the previous one, the smallest vertical shift is searched, only new rows are appended.
/// End = the new frame is identical to the previous one → nothing more gets scrolled.
/// </summary>
public sealed class ScrollStitcher
{
    private readonly int _w, _h;
    private readonly List<byte[]> _rows = new();
    private byte[]? _prev;
    private ulong[]? _prevHash;
    public int MaxHeight { get; init; } = 40000;

    private const int Seg = 20;
    /// <summary>
    /// A row counts as unchanged when at most one of its 20 segments differs, tolerating a small
    /// local change such as a caret or hover.
    /// </summary>
    private const int SegNeed = 19;     // of 20 segments this many must match per row
    private const int IgnoreRight = 24; // px right – scrollbar, contextual UI

    // Footer detection/trimming: content that stays fixed while the rows above scroll (sticky
    // footers/toasts) would otherwise show up in every frame and pile up in the stitched image.
    // Once a constant bottom band is detected it is dropped and kept as a 1:1 block at the very end.
    private int _canvasEndY;     // end of the canvas in content coordinates (content height, or _h after footer trim)
    private bool _footerTrimmed; // the constant band was already dropped from the stitched rows

    /// <summary>
    /// Stitched rows plus the held footer band of _h - _canvasEndY rows, which ToBitmap copies from
    /// the last frame.
    /// </summary>
    public int Height => _rows.Count + (_prev == null ? 0 : _h - _canvasEndY);
    public int Width => _w;
    public int LastShift { get; private set; }

    public ScrollStitcher(int width, int height) { _w = width; _h = height; }

    public StitchResult Add(byte[] frame)
    {
        var h = RowHashes(frame);
        if (_prev == null)
        {
            for (int y = 0; y < _h; y++) _rows.Add(Row(frame, y));
            _prev = frame; _prevHash = h; _canvasEndY = _h;
            return StitchResult.First;
        }

        // Unchanged rows at the top (fixed header).
        int top = 0;
        while (top < _h && Same(h, top, _prevHash!, top)) top++;
        // Every row matches the previous frame, so the view did not move.
        if (top == _h) return StitchResult.End;

        // Unchanged rows at the bottom (sticky footer).
        int bot = 0;
        while (bot < _h - top && Same(h, _h - 1 - bot, _prevHash!, _h - 1 - bot)) bot++;
        int scrolled = _h - top - bot;   // rows of the previous frame that have moved away
        if (scrolled < 16) return StitchResult.NoMatch;  // almost nothing changed – animation / minimal scroll

        // For example scrolled = 400 gives need = 100, so shifts from 1 to 300 are tried and the
        // smallest that fits is taken.
        int need = Math.Max(16, scrolled / 4);           // at least a quarter of the content must be old
        int shift = -1;
        for (int s = 1; s <= scrolled - need && shift < 0; s++)
        {
            int rows = scrolled - s, ok = 0;
            // With rows = 300, mustMatch = 294, so up to 6 rows may differ.
            int mustMatch = (int)(rows * 0.98);          // max. 2% differing rows (animations, in-place lists)
            for (int t = 0; t < rows; t++)
            {
                if (Same(h, top + t, _prevHash!, top + s + t)) ok++;
                else if (t - ok > rows - mustMatch) break; // early termination: 2% budget used up
            }
            if (ok >= mustMatch) shift = s;
        }
        if (shift < 0) return StitchResult.NoMatch;

        // Footer trimming runs only on the first successful alignment; later frames never remove
        // rows again.
        if (!_footerTrimmed)
        {
            _footerTrimmed = true;
            if (bot > 0)
            {
                // Content that never moved (bottom of `bot` rows) is the initial seed — the footer was
                // there all along: remove its stitched copy, keep it once as a block at the very end.
                _rows.RemoveRange(_rows.Count - bot, bot);
                _canvasEndY = _h - bot;
            }
        }
        // Rows from _canvasEndY - shift up to the footer are new — append them, but only up to
        // MaxHeight, so the canvas never grows past it and Run stops on "max height".
        int from = Math.Max(0, _canvasEndY - shift);
        int to = _h - bot;
        for (int y = from; y < to && _rows.Count < MaxHeight; y++) _rows.Add(Row(frame, y));
        // Equals to except when from lies past the footer line, so later shifts are measured from
        // the current canvas end.
        _canvasEndY = Math.Max(from, to);
        _prev = frame; _prevHash = h;
        LastShift = shift;
        return StitchResult.Appended;
    }

    public Bitmap ToBitmap()
    {
        int total = Height;
        // The length is computed in long so Height * width * 4 cannot overflow int before the
        // allocation.
        var buf = new byte[(long)total * _w * 4];
        int off = 0;
        foreach (var r in _rows)
        {
            Buffer.BlockCopy(r, 0, buf, off * _w * 4, _w * 4);
            off++;
        }
        // persistent bottom block (footer/toast) from the last frame
        if (_prev != null && _canvasEndY < _h)
            Buffer.BlockCopy(_prev, _canvasEndY * _w * 4, buf, off * _w * 4, (_h - _canvasEndY) * _w * 4);
        return Screenshot.FromBgra(buf, _w, total);
    }

    private byte[] Row(byte[] f, int y) => f.AsSpan(y * _w * 4, _w * 4).ToArray();

    private bool Same(ulong[] a, int ra, ulong[] b, int rb)
    {
        int ok = 0, ai = ra * Seg, bi = rb * Seg;
        for (int i = 0; i < Seg; i++) if (a[ai + i] == b[bi + i]) ok++;
        return ok >= SegNeed;
    }

    private ulong[] RowHashes(byte[] f)
    {
        var res = new ulong[_h * Seg];
        for (int y = 0; y < _h; y++)
        {
            for (int s = 0; s < Seg; s++)
            {
                // Frames wider than 96 px skip their rightmost 24 px, so a moving scrollbar does
                // not break row matches.
                int hashedWidth = _w > 96 ? _w - IgnoreRight : _w;
                int x0 = s * hashedWidth / Seg, x1 = (s + 1) * hashedWidth / Seg;
                ulong hc = 1469598103934665603UL;                // FNV-1a style
                int baseRow = y * _w * 4;
                // Hashes every other pixel, RGB only, to halve the cost; alpha has no effect on
                // matching.
                for (int x = x0; x < x1; x += 2)
                {
                    int p = baseRow + x * 4;
                    hc = (hc ^ (f[p] | ((ulong)f[p + 1] << 8) | ((ulong)f[p + 2] << 16))) * 1099511628211UL;
                }
                res[y * Seg + s] = hc;
            }
        }
        return res;
    }
}
