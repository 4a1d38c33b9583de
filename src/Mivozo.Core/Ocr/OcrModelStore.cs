using System.Net.Http;
using System.Reflection;

namespace Mivozo.Core.Ocr;

/// <summary>
/// The local OCR model: a folder holding the text detector, the recognizer and the recognizer's
/// dictionary under fixed names. Missing files are downloaded from the model source.
/// </summary>
public sealed class OcrModelStore
{
    internal const string DetFile = "ppocr_det.onnx", RecFile = "ppocr_rec.onnx", DictFile = "ppocr_dict.txt";
    internal static readonly string[] Files = { DetFile, RecFile, DictFile };

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    internal string Dir { get; }

    public OcrModelStore(string dir) => Dir = dir;

    /// <summary>The per-user model folder the app uses.</summary>
    public static string UserDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mivozo", "ocr");

    /// <summary>What the download banner quotes: the three files together, about 13 MB. The progress
    /// itself uses the sizes the source reports.</summary>
    public static long DownloadSize => 13L * 1024 * 1024;

    /// <summary>
    /// The model source (a base URL the file names are appended to): the MIVOZO_OCR_SOURCE
    /// environment variable when set, otherwise the OcrModelUrl assembly metadata.
    /// </summary>
    internal static string Source =>
        Environment.GetEnvironmentVariable("MIVOZO_OCR_SOURCE") is { Length: > 0 } s ? s
        : typeof(OcrModelStore).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "OcrModelUrl")?.Value ?? "";

    internal string PathOf(string file) => Path.Combine(Dir, file);

    /// <summary>All model files are present. Files only get their name once complete.</summary>
    public bool IsInstalled => Files.All(f => File.Exists(PathOf(f)));

    /// <summary>
    /// Fetches the missing files from the model source into the folder. Each file is written under
    /// a temporary name and renamed when complete, so a failed download leaves no half file; the
    /// error is passed on.
    /// </summary>
    public async Task DownloadAsync(IProgress<(long done, long total)>? progress = null)
    {
        var source = Source;
        if (source.Length == 0)
            throw new InvalidOperationException("No OCR model source is set (OcrModelUrl, or the MIVOZO_OCR_SOURCE environment variable).");
        var missing = Files.Where(f => !File.Exists(PathOf(f))).ToList();
        if (missing.Count == 0) return;
        Directory.CreateDirectory(Dir);

        // The sizes are asked first (HEAD), so the progress has its total before the first byte;
        // then the files come one at a time.
        string Url(string f) => source.TrimEnd('/') + "/" + f;
        long total = 0, done = 0;
        foreach (var f in missing)
        {
            using var head = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Head, Url(f))).ConfigureAwait(false);
            Check(head, f);
            total += head.Content.Headers.ContentLength ?? 0;
        }
        if (total == 0) total = DownloadSize;

        var buf = new byte[81920];
        foreach (var f in missing)
        {
            var part = PathOf(f) + ".part";
            try
            {
                using var response = await Http.GetAsync(Url(f), HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                Check(response, f);
                long got = 0;
                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = File.Create(part))
                {
                    int n;
                    while ((n = await input.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buf, 0, n).ConfigureAwait(false);
                        got += n; done += n;
                        progress?.Report((done, Math.Max(total, done)));
                    }
                }
                if (response.Content.Headers.ContentLength is long want && got != want)
                    throw new IOException($"{f}: the download broke off after {got} of {want} bytes.");
                File.Move(part, PathOf(f));
            }
            finally
            {
                if (File.Exists(part)) File.Delete(part);
            }
        }
    }

    static void Check(HttpResponseMessage r, string file)
    {
        if (!r.IsSuccessStatusCode) throw new HttpRequestException($"{file}: {(int)r.StatusCode} {r.ReasonPhrase}");
    }

    /// <summary>Makes <paramref name="dir"/> a complete model folder, downloading only what it lacks.</summary>
    public static Task BundleInto(string dir) => new OcrModelStore(dir).DownloadAsync();
}
