// Stand-in for the Windows Runtime OCR types (Windows.Media.Ocr, Windows.Graphics.Imaging,
// Windows.Globalization) and the byte[] → IBuffer bridge, which cannot be referenced from net48
// on this machine. Only the members WindowsOcrEngine calls. The recognition is handed to Debian's
// tesseract (tesseract-ocr): its languages are the recognizer languages (eng is en-US), asked of
// tesseract at each call; without tesseract there are none, so no OcrEngine can be created. The
// async operations are modelled as Task-returning members.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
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
        private SoftwareBitmap(byte[] pixels, int width, int height) => (Pixels, Width, Height) = (pixels, width, height);

        internal byte[] Pixels { get; }
        internal int Width { get; }
        internal int Height { get; }

        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha)
        {
            var bytes = System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.Bytes(source);
            if (bytes.Length < width * height * 4) throw new ArgumentException("The buffer is smaller than the bitmap.", nameof(source));
            return new SoftwareBitmap((byte[])bytes.Clone(), width, height);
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
        internal OcrLine(string text) => Text = text;
        public string Text { get; }
    }

    public sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> lines) => Lines = lines;
        public IReadOnlyList<OcrLine> Lines { get; }
    }

    public sealed class OcrEngine
    {
        private readonly string _tessLang;

        private OcrEngine(Language language, string tessLang) => (RecognizerLanguage, _tessLang) = (language, tessLang);

        public Language RecognizerLanguage { get; }

        /// <summary>The languages tesseract has, as language tags.</summary>
        public static IReadOnlyList<Language> AvailableRecognizerLanguages => Installed().Select(l => l.Language).ToList();

        /// <summary>An engine for the first of the user's languages that tesseract has; null when none.</summary>
        public static OcrEngine? TryCreateFromUserProfileLanguages()
        {
            var ui = CultureInfo.CurrentUICulture;
            var profile = ui.Name.Length == 0 ? new CultureInfo("en-US") : ui;
            var installed = Installed();
            var (language, code) = installed.FirstOrDefault(l => l.Language.LanguageTag == profile.Name);
            if (language is null)
                (language, code) = installed.FirstOrDefault(l => new CultureInfo(l.Language.LanguageTag).TwoLetterISOLanguageName == profile.TwoLetterISOLanguageName);
            return language is null ? null : new OcrEngine(language, code);
        }

        /// <summary>The tesseract languages that name a culture (eng → en-US), from `tesseract --list-langs`.</summary>
        static List<(Language Language, string Code)> Installed()
        {
            var found = new List<(Language, string)>();
            string listed;
            try { listed = Tesseract("--list-langs"); }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { return found; }
            var cultures = CultureInfo.GetCultures(CultureTypes.NeutralCultures);
            foreach (var code in listed.Split('\n').Skip(1).Select(l => l.Trim()))
            {
                var neutral = cultures.FirstOrDefault(c => c.Name.Length > 0 && c.ThreeLetterISOLanguageName == code);
                if (neutral is not null) found.Add((new Language(CultureInfo.CreateSpecificCulture(neutral.Name).Name), code));
            }
            return found;
        }

        static string Tesseract(string args)
        {
            using var p = Process.Start(new ProcessStartInfo("tesseract", args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            })!;
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException("tesseract: " + err.Result.Trim());
            return output;
        }

        /// <summary>
        /// The bitmap as a temporary PPM image, read by tesseract in the engine's language, line by
        /// line. The image is doubled in size: tesseract misses parts of text at screen size (under
        /// about 20 px a line), which it reads whole at twice that.
        /// </summary>
        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => Task.Run(() =>
        {
            var path = Path.Combine(Path.GetTempPath(), "mivozo-ocr-" + Guid.NewGuid().ToString("N") + ".ppm");
            try
            {
                int w = bitmap.Width, h = bitmap.Height;
                var header = Encoding.ASCII.GetBytes($"P6\n{2 * w} {2 * h}\n255\n");
                var image = new byte[header.Length + 12 * w * h];
                header.CopyTo(image, 0);
                for (int y = 0; y < 2 * h; y++)
                    for (int x = 0; x < 2 * w; x++)
                    {
                        int i = (y / 2 * w + x / 2) * 4, o = header.Length + (y * 2 * w + x) * 3;
                        image[o] = bitmap.Pixels[i + 2];
                        image[o + 1] = bitmap.Pixels[i + 1];
                        image[o + 2] = bitmap.Pixels[i];
                    }
                File.WriteAllBytes(path, image);
                var text = Tesseract($"\"{path}\" stdout -l {_tessLang}");
                return new OcrResult(text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Select(l => new OcrLine(l)).ToList());
            }
            finally { File.Delete(path); }
        });
    }
}
