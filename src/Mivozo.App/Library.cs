namespace Mivozo.App;

/// <summary>Where captures are saved, and the recent ones for the main window's list.</summary>
public static class Library
{
    public static string ImageDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Mivozo");
    public static string VideoDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Mivozo");

    static readonly string[] ImageExt = { ".png", ".jpg", ".jpeg", ".bmp" };

    public static bool IsVideo(string path) => Path.GetExtension(path).Equals(".mp4", StringComparison.OrdinalIgnoreCase);

    /// <summary>The newest captures first, at most <paramref name="max"/>.</summary>
    public static List<FileInfo> Recent(int max, bool images, bool videos)
    {
        var files = new List<FileInfo>();
        if (images && Directory.Exists(ImageDir))
            files.AddRange(new DirectoryInfo(ImageDir).EnumerateFiles()
                .Where(f => ImageExt.Contains(f.Extension.ToLowerInvariant())));
        if (videos && Directory.Exists(VideoDir))
            files.AddRange(new DirectoryInfo(VideoDir).EnumerateFiles().Where(f => IsVideo(f.FullName)));
        return files.OrderByDescending(f => f.LastWriteTimeUtc).Take(max).ToList();
    }

    /// <summary>A copy of the image in memory, so the file stays free to delete or overwrite.</summary>
    public static Bitmap LoadImage(string path)
    {
        using var ms = new MemoryStream(File.ReadAllBytes(path));
        using var img = Image.FromStream(ms);
        return new Bitmap(img);
    }

    /// <summary>The image scaled to fit w×h on the canvas colour; a video gets a play mark.</summary>
    public static Image Thumb(FileInfo fi, int w, int h)
    {
        var bmp = new Bitmap(w, h);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Theme.Canvas);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        if (IsVideo(fi.FullName))
        {
            using var b = new SolidBrush(Theme.Record);
            g.FillEllipse(b, w / 2 - 22, h / 2 - 22, 44, 44);
            g.FillPolygon(Brushes.White, new[] { new Point(w / 2 - 7, h / 2 - 12), new Point(w / 2 - 7, h / 2 + 12), new Point(w / 2 + 13, h / 2) });
            return bmp;
        }
        // A file that is no readable image (empty, cut short, gone since the listing) keeps the bare canvas.
        Bitmap loaded;
        try { loaded = LoadImage(fi.FullName); } catch (Exception e) when (e is ArgumentException or IOException) { return bmp; }
        using var img = loaded;
        var scale = Math.Min((double)w / img.Width, (double)h / img.Height);
        int tw = Math.Max(1, (int)(img.Width * scale)), th = Math.Max(1, (int)(img.Height * scale));
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(img, (w - tw) / 2, (h - th) / 2, tw, th);
        return bmp;
    }
}
