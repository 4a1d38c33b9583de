using System.Drawing;

namespace Mivozo.Core.Ocr;

/// <summary>
/// The app's OCR: the local PaddleOCR model when installed, otherwise Windows OCR when it has a
/// language, otherwise an error saying the model is needed. The engine is kept between calls.
/// </summary>
public static class OcrService
{
    private static readonly object Gate = new();
    private static OcrDevice _device;
    private static PaddleOcrEngine? _paddle;
    private static WindowsOcrEngine? _windows;

    /// <summary>The device for the local model; a change drops the loaded engine.</summary>
    public static OcrDevice Device
    {
        get => _device;
        set { lock (Gate) { if (_device == value) return; _device = value; Drop(); } }
    }

    /// <summary>The model store the app uses (the per-user folder).</summary>
    public static OcrModelStore Models { get; internal set; } = new(OcrModelStore.UserDir);

    public static bool LocalModelInstalled => Models.IsInstalled;

    public static OcrResult Recognize(Bitmap image, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        lock (Gate)
        {
            if (Models.IsInstalled)
                return (_paddle ??= new PaddleOcrEngine(Models, _device)).Recognize(image);
            if (WindowsOcrEngine.IsAvailable)
                return (_windows ??= new WindowsOcrEngine()).Recognize(image);
        }
        throw new InvalidOperationException(
            "Text recognition needs the local OCR model, which is not installed (and Windows OCR is not available). " +
            "Download the model with the Download button in the Grab Text window.");
    }

    /// <summary>Drops the loaded engine, so the next call loads it again (e.g. after a download).</summary>
    public static void Reset()
    {
        lock (Gate) Drop();
    }

    static void Drop()
    {
        _paddle?.Dispose(); _windows?.Dispose();
        _paddle = null; _windows = null;
    }
}
