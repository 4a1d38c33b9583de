using System.Text.Json;
using Mivozo.Core.Ocr;

namespace Mivozo.App;

/// <summary>The user's capture options, kept as JSON in the per-user app data folder.</summary>
public sealed class Settings
{
    public CaptureMode Mode { get; set; } = CaptureMode.AllInOne;
    public bool Cursor { get; set; } = true;
    public bool Audio { get; set; }
    public int DelaySec { get; set; }
    public bool OpenEditor { get; set; } = true;
    public OcrDevice OcrDevice { get; set; } = OcrDevice.Auto;
    public bool AutoUpdate { get; set; } = true;

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mivozo", "settings.json");

    private static Settings? _current;
    public static Settings Current => _current ??= Load();

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static Settings Load()
    {
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings(); }
        catch { return new Settings(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
