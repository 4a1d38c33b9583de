/*
 * Holds immutable annotation records that draw marks over a base image. Each record draws itself
 * onto a given Graphics and reports a bounding rectangle that is padded to cover its pen width.
 * Moving an annotation never changes it in place: Translate returns a shifted copy made with a
 * `with` expression. Of these records, only PixelateAnn reads the base bitmap; the others ignore
 * it.
 */
namespace Mivozo.App;

public abstract record Annotation
{
    public abstract void Draw(Graphics g, Bitmap baseImage);
    public abstract Annotation Translate(int dx, int dy);
    public abstract Rectangle Bounds { get; }

    /// <summary>
    /// Every pen gets round caps and joins, so line ends and corners look soft. The caller owns the
    /// returned pen, and each caller here disposes it with `using`.
    /// </summary>
    protected static Pen MakePen(Color c, float w) => new(c, w)
    {
        StartCap = System.Drawing.Drawing2D.LineCap.Round,
        EndCap = System.Drawing.Drawing2D.LineCap.Round,
        LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
    };
}

public sealed record StrokeAnn(IReadOnlyList<Point> Points, Color Color, float Width, bool Highlighter = false) : Annotation
{
    public override void Draw(Graphics g, Bitmap baseImage)
    {
        if (Points.Count == 0) return;
        // A highlighter draws with alpha 90 of 255, at three times the width, with flat caps. For
        // example, Width 4 gives a 12-pixel translucent band.
        var color = Highlighter ? Color.FromArgb(90, Color) : Color;
        using var pen = MakePen(color, Highlighter ? Width * 3 : Width);
        if (Highlighter) { pen.StartCap = System.Drawing.Drawing2D.LineCap.Flat; pen.EndCap = System.Drawing.Drawing2D.LineCap.Flat; }
        // DrawLines needs at least two points, so a single point becomes a filled dot of diameter
        // Width centred on it. For example, Width 6 at (10,10) fills a 6x6 ellipse from (7,7).
        if (Points.Count == 1) { using var b = new SolidBrush(color); g.FillEllipse(b, Points[0].X - Width / 2, Points[0].Y - Width / 2, Width, Width); return; }
        g.DrawLines(pen, Points.ToArray());
    }
    /// <summary>
    /// Builds a new list of shifted points, so the original record keeps its own points.
    /// </summary>
    public override Annotation Translate(int dx, int dy) => this with { Points = Points.Select(p => new Point(p.X + dx, p.Y + dy)).ToList() };
    public override Rectangle Bounds
    {
        get
        {
            if (Points.Count == 0) return Rectangle.Empty;
            var minX = Points.Min(p => p.X); var minY = Points.Min(p => p.Y);
            var maxX = Points.Max(p => p.X); var maxY = Points.Max(p => p.Y);
            // The pad covers half the drawn pen width plus 2 pixels. Width 4 gives 4/2+2 = 4; as a
            // highlighter, 4*1.5+2 = 8, which covers half of the 12-pixel band.
            var pad = (int)(Highlighter ? Width * 1.5f : Width / 2) + 2;
            return Rectangle.FromLTRB(minX - pad, minY - pad, maxX + pad, maxY + pad);
        }
    }
}

public sealed record ShapeAnn(ShapeKind Kind, Point A, Point B, Color Color, float Width) : Annotation
{
    /// <summary>
    /// Normalises the two points, so A and B may be any opposite corners. For example, A(50,10) and
    /// B(20,40) give the box from (20,10) to (50,40).
    /// </summary>
    public Rectangle Box => Rectangle.FromLTRB(Math.Min(A.X, B.X), Math.Min(A.Y, B.Y), Math.Max(A.X, B.X), Math.Max(A.Y, B.Y));
    public override void Draw(Graphics g, Bitmap baseImage)
    {
        using var pen = MakePen(Color, Width);
        switch (Kind)
        {
            case ShapeKind.Rectangle: g.DrawRectangle(pen, Box); break;
            case ShapeKind.Ellipse: g.DrawEllipse(pen, Box); break;
            case ShapeKind.Line: g.DrawLine(pen, A, B); break;
            case ShapeKind.Arrow:
                g.DrawLine(pen, A, B);
                // The arrowhead is a filled triangle: its tip is B, and its two back corners lie
                // `head` pixels back along the line, turned 0.45 radians to either side.
                var angle = Math.Atan2(B.Y - A.Y, B.X - A.X);
                // The head is at least 14 pixels long and grows with the pen. Width 5 gives 20.
                var head = Math.Max(14, Width * 4);
                var p1 = new PointF((float)(B.X - head * Math.Cos(angle - 0.45)), (float)(B.Y - head * Math.Sin(angle - 0.45)));
                var p2 = new PointF((float)(B.X - head * Math.Cos(angle + 0.45)), (float)(B.Y - head * Math.Sin(angle + 0.45)));
                using (var b = new SolidBrush(Color)) g.FillPolygon(b, new[] { (PointF)B, p1, p2 });
                break;
        }
    }
    public override Annotation Translate(int dx, int dy) => this with { A = new Point(A.X + dx, A.Y + dy), B = new Point(B.X + dx, B.Y + dy) };
    /// <summary>
    /// Arrows get 10 extra pixels of pad instead of 3, to take in the head that spreads sideways
    /// past the box.
    /// </summary>
    public override Rectangle Bounds { get { var b = Box; int pad = (int)Width + (Kind == ShapeKind.Arrow ? 10 : 3); return Rectangle.FromLTRB(b.Left - pad, b.Top - pad, b.Right + pad, b.Bottom + pad); } }
}

public sealed record TextAnn(Point At, string Text, Color Color, float Size) : Annotation
{
    public override void Draw(Graphics g, Bitmap baseImage)
    {
        // GraphicsUnit.Pixel makes Size a height in image pixels, not in points.
        using var font = new Font("Segoe UI", Size, FontStyle.Bold, GraphicsUnit.Pixel);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using var brush = new SolidBrush(Color);
        g.DrawString(Text, font, brush, At);
    }
    public override Annotation Translate(int dx, int dy) => this with { At = new Point(At.X + dx, At.Y + dy) };
    public override Rectangle Bounds
    {
        get
        {
            // Text is measured on a throwaway 1x1 bitmap with the same font Draw uses, then
            // widened by 2 pixels each way.
            using var b = new Bitmap(1, 1);
            using var g = Graphics.FromImage(b);
            using var f = new Font("Segoe UI", Size, FontStyle.Bold, GraphicsUnit.Pixel);
            var s = g.MeasureString(Text, f);
            return new Rectangle(At.X, At.Y, (int)s.Width + 2, (int)s.Height + 2);
        }
    }
}

public sealed record StepAnn(Point Center, int Number, Color Color) : Annotation
{
    public override void Draw(Graphics g, Bitmap baseImage)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // A 28-pixel disk is centred on Center, and the number is centred in the same square.
        using (var b = new SolidBrush(Color)) g.FillEllipse(b, Center.X - 14, Center.Y - 14, 28, 28);
        using var font = new Font("Segoe UI", 15, FontStyle.Bold, GraphicsUnit.Pixel);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(Number.ToString(), font, Brushes.White, new RectangleF(Center.X - 14, Center.Y - 14, 28, 28), sf);
    }
    public override Annotation Translate(int dx, int dy) => this with { Center = new Point(Center.X + dx, Center.Y + dy) };
    public override Rectangle Bounds => new(Center.X - 14, Center.Y - 14, 28, 28);
}

public sealed record PixelateAnn(Rectangle Area, int Block) : Annotation
{
    /// <summary>
    /// Each Block x Block cell of the area is filled with the average colour of the base image
    /// under it, so what lies beneath can't be read; cells at the area's right and bottom edges may
    /// be smaller.
    /// </summary>
    public override void Draw(Graphics g, Bitmap baseImage)
    {
        // Clips the area to the image, so a region partly off the image only processes the
        // overlap.
        var r = Rectangle.Intersect(Area, new Rectangle(Point.Empty, baseImage.Size));
        // A Block below 1 would stop the cell loops from advancing, so such a record draws
        // nothing.
        if (r.Width <= 0 || r.Height <= 0 || Block < 1) return;
        var px = new int[r.Width * r.Height];
        // The whole image is locked and only the area's rows are read: libgdiplus writes a locked
        // part back to the image's origin on unlock, even read-only.
        var d = baseImage.LockBits(new Rectangle(Point.Empty, baseImage.Size), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            for (int y = 0; y < r.Height; y++)
                System.Runtime.InteropServices.Marshal.Copy(d.Scan0 + (r.Y + y) * d.Stride + r.X * 4, px, y * r.Width, r.Width);
        }
        finally { baseImage.UnlockBits(d); }
        // Cells are filled edge to edge, so smoothing left on by an earlier annotation would blur
        // their seams; it is restored afterwards.
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        for (int cy = 0; cy < r.Height; cy += Block)
            for (int cx = 0; cx < r.Width; cx += Block)
            {
                // Edge cells are clamped. For example, r.Width 10 with Block 4 gives cells of
                // width 4, 4 and 2.
                int w = Math.Min(Block, r.Width - cx), h = Math.Min(Block, r.Height - cy);
                long sa = 0, sr = 0, sg = 0, sb = 0;
                for (int y = cy; y < cy + h; y++)
                    for (int x = cx; x < cx + w; x++)
                    {
                        var c = px[y * r.Width + x];
                        // Unpacks the channels: alpha is bits 24–31, red 16–23, green 8–15 and
                        // blue 0–7.
                        sa += (c >> 24) & 255; sr += (c >> 16) & 255; sg += (c >> 8) & 255; sb += c & 255;
                    }
                // n is at least 1, because w and h are both at least 1 inside the clipped area.
                int n = w * h;
                using var b = new SolidBrush(Color.FromArgb((int)(sa / n), (int)(sr / n), (int)(sg / n), (int)(sb / n)));
                g.FillRectangle(b, r.X + cx, r.Y + cy, w, h);
            }
        g.SmoothingMode = smoothing;
    }
    /// <summary>
    /// Moves the area without changing its size.
    /// </summary>
    public override Annotation Translate(int dx, int dy) => this with { Area = new Rectangle(Area.X + dx, Area.Y + dy, Area.Width, Area.Height) };
    /// <summary>
    /// Reports the unclipped Area, even where Draw only touches its overlap with the image.
    /// </summary>
    public override Rectangle Bounds => Area;
}
