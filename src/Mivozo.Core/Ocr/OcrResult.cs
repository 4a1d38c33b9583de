namespace Mivozo.Core.Ocr;

/// <summary>Where the local model runs. Auto tries NPU, then GPU, then CPU.</summary>
public enum OcrDevice { Auto, Npu, Gpu, Cpu }

/// <summary>
/// Recognized text: one entry per line, top to bottom. <see cref="Device"/> is the device the
/// engine actually ran on, which may differ from the one asked for.
/// </summary>
public sealed record OcrResult(IReadOnlyList<string> Lines, string Engine, string Device, TimeSpan Elapsed)
{
    public string Text => string.Join(Environment.NewLine, Lines);
}
