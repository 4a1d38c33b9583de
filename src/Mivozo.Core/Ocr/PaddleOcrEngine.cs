using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Mivozo.Core.Ocr;

/// <summary>
/// PP-OCR on ONNX Runtime: the DB detector finds the text lines, each line is cropped, scaled to
/// the recognizer's height and read, and the recognizer's output is CTC-decoded with the model's
/// dictionary. The sessions are built on the first call.
/// </summary>
public sealed class PaddleOcrEngine : IDisposable
{
    const int RecHeight = 48, RecMinWidth = 320, DetMaxSide = 2560;
    const float DetThreshold = 0.3f, BoxThreshold = 0.6f, UnclipRatio = 1.5f, MinBoxSide = 3;

    private readonly OcrModelStore _models;
    private readonly OcrDevice _device;
    private readonly object _gate = new();
    private InferenceSession? _det, _rec;
    private string[] _chars = Array.Empty<string>();
    private string _ranOn = "";

    public PaddleOcrEngine(OcrModelStore models, OcrDevice device)
    {
        _models = models;
        _device = device;
    }

    public OcrResult Recognize(Bitmap image)
    {
        var sw = Stopwatch.StartNew();
        lock (_gate)
        {
            Load();
            var (bgr, w, h) = Pixels(image);
            var lines = new List<string>();
            foreach (var row in ReadingOrder(Detect(bgr, w, h)))
            {
                var text = string.Join(" ", row.Select(b => Read(bgr, w, h, b)).Where(t => t.Length > 0));
                if (text.Length > 0) lines.Add(text);
            }
            return new OcrResult(lines, "PaddleOCR (PP-OCRv5)", _ranOn, sw.Elapsed);
        }
    }

    // ---- sessions and devices ---------------------------------------------------------------

    /// <summary>The devices tried for a request, in order; CPU is always the last resort.</summary>
    internal static OcrDevice[] Ladder(OcrDevice device) => device switch
    {
        OcrDevice.Auto => new[] { OcrDevice.Npu, OcrDevice.Gpu, OcrDevice.Cpu },
        OcrDevice.Cpu => new[] { OcrDevice.Cpu },
        _ => new[] { device, OcrDevice.Cpu },
    };

    void Load()
    {
        if (_det is not null) return;
        if (!_models.IsInstalled) throw new FileNotFoundException("The OCR model is not installed.", _models.Dir);
        var available = OrtEnv.Instance().GetAvailableProviders();
        Exception? last = null;
        foreach (var dev in Ladder(_device))
        {
            var options = new SessionOptions();
            try
            {
                if (!AppendProvider(options, dev, available)) continue;
                _det = new InferenceSession(_models.PathOf(OcrModelStore.DetFile), options);
                _rec = new InferenceSession(_models.PathOf(OcrModelStore.RecFile), options);
                _ranOn = dev.ToString().ToUpperInvariant();
                break;
            }
            catch (Exception e) when (dev != OcrDevice.Cpu)
            {
                // The provider is in the build but would not start here: try the next device.
                last = e;
                _det?.Dispose(); _det = null;
            }
            finally { options.Dispose(); }
        }
        if (_det is null) throw new InvalidOperationException("No device could run the OCR model.", last);
        // The recognizer's classes: 0 is the CTC blank, then the dictionary, then the space.
        var dict = File.ReadAllLines(_models.PathOf(OcrModelStore.DictFile));
        _chars = new[] { "" }.Concat(dict).Concat(new[] { " " }).ToArray();
    }

    /// <summary>
    /// Puts the device's execution provider on the options; false when this ONNX Runtime build has
    /// none for it. NPU: OpenVINO (or QNN); GPU: DirectML (or CUDA); CPU is always there.
    /// </summary>
    static bool AppendProvider(SessionOptions o, OcrDevice dev, string[] available)
    {
        switch (dev)
        {
            case OcrDevice.Npu when available.Contains("OpenVINOExecutionProvider"):
                o.AppendExecutionProvider_OpenVINO("NPU"); return true;
            case OcrDevice.Npu when available.Contains("QNNExecutionProvider"):
                o.AppendExecutionProvider("QNN", new Dictionary<string, string> { ["backend_path"] = "QnnHtp.dll" }); return true;
            case OcrDevice.Gpu when available.Contains("DmlExecutionProvider"):
                o.AppendExecutionProvider_DML(0); return true;
            case OcrDevice.Gpu when available.Contains("CUDAExecutionProvider"):
                o.AppendExecutionProvider_CUDA(0); return true;
            case OcrDevice.Cpu:
                return true;
            default:
                return false;
        }
    }

    // ---- pixels -------------------------------------------------------------------------------

    /// <summary>The image as tightly packed BGR bytes (the channel order PP-OCR was trained on).</summary>
    static (byte[] bgr, int w, int h) Pixels(Bitmap image)
    {
        int w = image.Width, h = image.Height;
        var bgr = new byte[w * h * 3];
        var data = image.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            for (int y = 0; y < h; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, bgr, y * w * 3, w * 3);
        }
        finally { image.UnlockBits(data); }
        return (bgr, w, h);
    }

    /// <summary>
    /// Scales the source rectangle <paramref name="src"/> to <paramref name="dw"/>×<paramref name="dh"/>
    /// (bilinear) into a planar 3×dh×stride tensor, each channel value mapped by (v/255 - mean)/std.
    /// </summary>
    static void Resample(byte[] bgr, int w, int h, RectangleF src, float[] dst, int dw, int dh, int stride,
                         float[] mean, float[] std)
    {
        int plane = dh * stride;
        float sx = src.Width / dw, sy = src.Height / dh;
        for (int y = 0; y < dh; y++)
        {
            float fy = Math.Clamp(src.Y + (y + 0.5f) * sy - 0.5f, 0, h - 1);
            int y0 = (int)fy, y1 = Math.Min(y0 + 1, h - 1);
            float ty = fy - y0;
            for (int x = 0; x < dw; x++)
            {
                float fx = Math.Clamp(src.X + (x + 0.5f) * sx - 0.5f, 0, w - 1);
                int x0 = (int)fx, x1 = Math.Min(x0 + 1, w - 1);
                float tx = fx - x0;
                for (int c = 0; c < 3; c++)
                {
                    float top = bgr[(y0 * w + x0) * 3 + c] * (1 - tx) + bgr[(y0 * w + x1) * 3 + c] * tx;
                    float bottom = bgr[(y1 * w + x0) * 3 + c] * (1 - tx) + bgr[(y1 * w + x1) * 3 + c] * tx;
                    dst[c * plane + y * stride + x] = ((top * (1 - ty) + bottom * ty) / 255f - mean[c]) / std[c];
                }
            }
        }
    }

    // ---- detection ----------------------------------------------------------------------------

    static readonly float[] DetMean = { 0.485f, 0.456f, 0.406f }, DetStd = { 0.229f, 0.224f, 0.225f };

    /// <summary>DB text detection: the text boxes, in image coordinates.</summary>
    List<Rectangle> Detect(byte[] bgr, int w, int h)
    {
        // The detector wants sides that are multiples of 32; very large images are scaled down.
        float scale = Math.Min(1f, (float)DetMaxSide / Math.Max(w, h));
        int dw = Math.Max(32, (int)Math.Round(w * scale / 32) * 32), dh = Math.Max(32, (int)Math.Round(h * scale / 32) * 32);
        var input = new float[3 * dw * dh];
        Resample(bgr, w, h, new RectangleF(0, 0, w, h), input, dw, dh, dw, DetMean, DetStd);
        float[] map;
        using (var output = _det!.Run(new[] { NamedOnnxValue.CreateFromTensor(_det.InputMetadata.Keys.First(),
                   new DenseTensor<float>(input, new[] { 1, 3, dh, dw })) }))
            map = output.First().AsTensor<float>().ToArray();

        var boxes = new List<Rectangle>();
        foreach (var (r, score) in Regions(map, dw, dh))
        {
            if (score < BoxThreshold || Math.Min(r.Width, r.Height) < MinBoxSide) continue;
            // Unclip: DB finds the shrunk text core; grow it back by area * ratio / perimeter.
            float d = r.Width * r.Height * UnclipRatio / (2f * (r.Width + r.Height));
            var grown = RectangleF.FromLTRB(r.Left - d, r.Top - d, r.Right + d, r.Bottom + d);
            if (Math.Min(grown.Width, grown.Height) < MinBoxSide + 2) continue;
            var box = Rectangle.FromLTRB(
                (int)Math.Floor(grown.Left * w / dw), (int)Math.Floor(grown.Top * h / dh),
                (int)Math.Ceiling(grown.Right * w / dw), (int)Math.Ceiling(grown.Bottom * h / dh));
            box.Intersect(new Rectangle(0, 0, w, h));
            if (box.Width > 0 && box.Height > 0) boxes.Add(box);
        }
        return boxes;
    }

    /// <summary>Connected regions (8-neighbours) of the thresholded probability map: bounding box and mean probability.</summary>
    static IEnumerable<(Rectangle box, float score)> Regions(float[] map, int w, int h)
    {
        var seen = new bool[map.Length];
        var stack = new Stack<int>();
        for (int start = 0; start < map.Length; start++)
        {
            if (seen[start] || map[start] <= DetThreshold) continue;
            int l = w, t = h, r = -1, b = -1, n = 0;
            float sum = 0;
            seen[start] = true;
            stack.Push(start);
            while (stack.Count > 0)
            {
                int i = stack.Pop(), x = i % w, y = i / w;
                l = Math.Min(l, x); r = Math.Max(r, x); t = Math.Min(t, y); b = Math.Max(b, y);
                sum += map[i]; n++;
                for (int ny = Math.Max(0, y - 1); ny <= Math.Min(h - 1, y + 1); ny++)
                    for (int nx = Math.Max(0, x - 1); nx <= Math.Min(w - 1, x + 1); nx++)
                    {
                        int j = ny * w + nx;
                        if (!seen[j] && map[j] > DetThreshold) { seen[j] = true; stack.Push(j); }
                    }
            }
            yield return (Rectangle.FromLTRB(l, t, r + 1, b + 1), sum / n);
        }
    }

    /// <summary>
    /// Reading order: boxes whose vertical middles fall inside each other's height share a line;
    /// lines run top to bottom, boxes on a line left to right.
    /// </summary>
    internal static List<List<Rectangle>> ReadingOrder(IEnumerable<Rectangle> boxes)
    {
        var rows = new List<List<Rectangle>>();
        foreach (var box in boxes.OrderBy(b => b.Top + b.Height / 2))
        {
            var mid = box.Top + box.Height / 2;
            var row = rows.LastOrDefault();
            if (row is not null && row.Any(o => mid >= o.Top && mid < o.Bottom && o.Top + o.Height / 2 >= box.Top && o.Top + o.Height / 2 < box.Bottom))
                row.Add(box);
            else
                rows.Add(new List<Rectangle> { box });
        }
        foreach (var row in rows) row.Sort((a, b) => a.Left.CompareTo(b.Left));
        return rows;
    }

    // ---- recognition --------------------------------------------------------------------------

    static readonly float[] RecMean = { 0.5f, 0.5f, 0.5f }, RecStd = { 0.5f, 0.5f, 0.5f };

    /// <summary>Reads one text box: scaled to height 48 (at least 320 wide, padded), then CTC-decoded.</summary>
    string Read(byte[] bgr, int w, int h, Rectangle box)
    {
        int rw = Math.Max(1, (int)Math.Ceiling(RecHeight * (float)box.Width / box.Height));
        int width = Math.Max(RecMinWidth, rw);
        var input = new float[3 * RecHeight * width];
        Resample(bgr, w, h, box, input, rw, RecHeight, width, RecMean, RecStd);
        using var output = _rec!.Run(new[] { NamedOnnxValue.CreateFromTensor(_rec.InputMetadata.Keys.First(),
            new DenseTensor<float>(input, new[] { 1, 3, RecHeight, width })) });
        var probs = output.First().AsTensor<float>();
        return CtcDecode(probs.ToArray(), probs.Dimensions[2], _chars).Trim();
    }

    /// <summary>
    /// Greedy CTC decoding: the best class at each time step; blanks (class 0) and a class repeated
    /// in consecutive steps are dropped, so "h h _ e l l _ l o" reads "hello".
    /// </summary>
    internal static string CtcDecode(float[] probs, int classes, IReadOnlyList<string> chars)
    {
        var text = new System.Text.StringBuilder();
        int prev = 0;
        for (int t = 0; t < probs.Length / classes; t++)
        {
            int best = 0;
            for (int c = 1; c < classes; c++)
                if (probs[t * classes + c] > probs[t * classes + best]) best = c;
            if (best != 0 && best != prev && best < chars.Count) text.Append(chars[best]);
            prev = best;
        }
        return text.ToString();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _det?.Dispose(); _rec?.Dispose();
            _det = _rec = null;
        }
    }
}
