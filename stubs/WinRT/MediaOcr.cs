// Stand-in for the Windows Runtime OCR types (Windows.Media.Ocr, Windows.Graphics.Imaging,
// Windows.Globalization) and the byte[] → IBuffer bridge, which cannot be referenced from net48
// on this machine. Only the members WindowsOcrEngine calls. There are no recognizer languages
// here, so no OcrEngine can be created and OcrService goes to the local model. The async
// operations are modelled as Task-returning members.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Windows.Storage.Streams
{
    public interface IBuffer { }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    using global::Windows.Storage.Streams;

    public static class WindowsRuntimeBufferExtensions
    {
        sealed class ArrayBuffer(byte[] data) : IBuffer
        {
            public byte[] Data { get; } = data;
        }

        public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source);
        internal static byte[] Bytes(IBuffer b) => ((ArrayBuffer)b).Data;
    }
}

namespace Windows.Globalization
{
    public sealed class Language(string languageTag)
    {
        public string LanguageTag { get; } = languageTag;
    }
}

namespace Windows.Graphics.Imaging
{
    using Windows.Storage.Streams;

    public enum BitmapPixelFormat { Bgra8 = 87 }
    public enum BitmapAlphaMode { Premultiplied = 0 }

    public sealed class SoftwareBitmap : IDisposable
    {
        private SoftwareBitmap(byte[] pixels) => Pixels = pixels;

        internal byte[] Pixels { get; }

        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha)
        {
            var bytes = System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.Bytes(source);
            if (bytes.Length < width * height * 4) throw new ArgumentException("The buffer is smaller than the bitmap.", nameof(source));
            return new SoftwareBitmap((byte[])bytes.Clone());
        }

        public void Dispose() { }
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Globalization;
    using Windows.Graphics.Imaging;

    public sealed class OcrLine
    {
        private OcrLine() { }
        public string Text => "";
    }

    public sealed class OcrResult
    {
        private OcrResult() { }
        public IReadOnlyList<OcrLine> Lines => Array.Empty<OcrLine>();
    }

    public sealed class OcrEngine
    {
        private OcrEngine(Language language) => RecognizerLanguage = language;

        public Language RecognizerLanguage { get; }

        /// <summary>No OCR language packs exist on this machine.</summary>
        public static IReadOnlyList<Language> AvailableRecognizerLanguages => Array.Empty<Language>();

        /// <summary>Null when none of the user's languages has a recognizer — always, here.</summary>
        public static OcrEngine? TryCreateFromUserProfileLanguages() =>
            AvailableRecognizerLanguages.Count == 0 ? null : new OcrEngine(AvailableRecognizerLanguages[0]);

        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) =>
            throw new NotSupportedException("Windows OCR is not available on this machine.");
    }
}
