using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using WinOcr = Windows.Media.Ocr;

namespace Mivozo.Core.Ocr;

/// <summary>
/// The OCR built into Windows (Windows.Media.Ocr), in the user's profile languages. Needs an OCR
/// language pack; it has none for Thai, which is why the local model is preferred.
/// </summary>
public sealed class WindowsOcrEngine : IDisposable
{
    private readonly WinOcr.OcrEngine _engine;

    /// <summary>True when at least one recognizer language is installed.</summary>
    public static bool IsAvailable
    {
        get { try { return WinOcr.OcrEngine.AvailableRecognizerLanguages.Count > 0; } catch { return false; } }
    }

    /// <summary>Tags of the installed recognizer languages (e.g. "en-US").</summary>
    public static IEnumerable<string> Languages =>
        IsAvailable ? WinOcr.OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag) : Enumerable.Empty<string>();

    public string Name => $"Windows OCR ({_engine.RecognizerLanguage.LanguageTag})";

    public WindowsOcrEngine()
    {
        _engine = WinOcr.OcrEngine.TryCreateFromUserProfileLanguages()
            ?? throw new InvalidOperationException("Windows OCR has no recognizer for the user's languages.");
    }

    public OcrResult Recognize(Bitmap image)
    {
        var sw = Stopwatch.StartNew();
        // The bitmap's rows are copied tightly packed, BGRA, which is the SoftwareBitmap's Bgra8.
        var w = image.Width; var h = image.Height;
        var bytes = new byte[w * h * 4];
        var data = image.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            for (int y = 0; y < h; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, bytes, y * w * 4, w * 4);
        }
        finally { image.UnlockBits(data); }

        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(bytes.AsBuffer(), BitmapPixelFormat.Bgra8, w, h, BitmapAlphaMode.Premultiplied);
        var result = _engine.RecognizeAsync(bitmap).GetAwaiter().GetResult();
        var lines = result.Lines.Select(l => l.Text).Where(t => t.Length > 0).ToList();
        return new OcrResult(lines, Name, "CPU", sw.Elapsed);
    }

    public void Dispose() { }
}
