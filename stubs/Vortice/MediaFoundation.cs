// Stand-in for Vortice.MediaFoundation (not served for net48): the sink writer and the objects
// Mp4Recorder feeds it with. The encoding is handed to Debian's ffmpeg: raw BGRA frames are piped
// to it, each placed by its sample time on the stream's frame-rate timeline, and encoded as
// H.264 into MP4 (fragmented when MF_TRANSCODE_CONTAINERTYPE is FMPEG4). PCM audio goes to a
// temporary file and is muxed in as AAC when Finalize runs.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    // Nothing to start or stop: the encoder is a separate ffmpeg process per sink writer.
    public static Result MFStartup(bool useLightVersion = false) => Result.Ok;
    public static Result MFShutdown() => Result.Ok;
    public static IMFAttributes MFCreateAttributes(uint initialSize) => new();
    public static IMFMediaType MFCreateMediaType() => new();
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new(maxLength);
    public static IMFSample MFCreateSample() => new();

    public static IMFSinkWriter MFCreateSinkWriterFromURL(string outputURL, object? byteStream, IMFAttributes? attributes)
        => byteStream is null ? new(outputURL, attributes) : throw new NotSupportedException("Only URL sink writers are supported.");
}

public class IMFAttributes : IDisposable
{
    private readonly Dictionary<Guid, object> _values = new();
    public void Set(Guid key, uint value) => _values[key] = value;
    public void Set(Guid key, ulong value) => _values[key] = value;
    public void Set(Guid key, Guid value) => _values[key] = value;

    internal T Get<T>(Guid key, T fallback) => _values.TryGetValue(key, out var v) ? (T)v : fallback;
    internal T Get<T>(Guid key) => _values.TryGetValue(key, out var v) ? (T)v
        : throw new SharpGenException(unchecked((int)0xC00D36E6), $"MF_E_ATTRIBUTENOTFOUND: {key}", null);
    public void Dispose() { }
}

public sealed class IMFMediaType : IMFAttributes;

public sealed class IMFMediaBuffer : IDisposable
{
    private nint _data;
    private readonly int _max;
    private int _length;
    internal IMFMediaBuffer(int maxLength) { _max = maxLength; _data = Marshal.AllocHGlobal(maxLength); }

    public int CurrentLength
    {
        get => _length;
        set => _length = value >= 0 && value <= _max ? value : throw new ArgumentOutOfRangeException(nameof(value));
    }
    // Memory buffers are always mapped, so Lock only hands out the pointer.
    public void Lock(out nint buffer, out int maxLength, out int currentLength)
    {
        if (_data == 0) throw new ObjectDisposedException(nameof(IMFMediaBuffer));
        buffer = _data; maxLength = _max; currentLength = _length;
    }
    public void Unlock() { }
    internal nint Data => _data;
    public void Dispose() { if (_data != 0) Marshal.FreeHGlobal(_data); _data = 0; }
}

public sealed class IMFSample : IDisposable
{
    internal readonly List<IMFMediaBuffer> Buffers = new();
    public long SampleTime { get; set; }
    public long SampleDuration { get; set; }
    public void AddBuffer(IMFMediaBuffer buffer) => Buffers.Add(buffer);
    public void Dispose() { }
}

public enum VideoInterlaceMode { Progressive = 2 }

public sealed class IMFSinkWriter : IDisposable
{
    private const long Hns = 10_000_000;
    private readonly string _path;
    private readonly bool _fragmented;
    private readonly List<IMFMediaType> _outputs = new();
    private int _video = -1, _audio = -1;
    private int _w, _h, _aRate, _aChannels, _aBlock, _aBytesPerSec;
    private long _fpsNum, _fpsDen;
    private Process? _ffmpeg;
    private readonly StringBuilder _log = new();
    private byte[]? _pending;            // the newest frame, written once its slot has passed
    private long _pendingSlot, _pendingDur, _written;
    private FileStream? _pcm;
    private long _pcmBytes;

    internal IMFSinkWriter(string path, IMFAttributes? attributes)
    {
        _path = path;
        _fragmented = attributes?.Get(TranscodeAttributeKeys.TranscodeContainertype, Guid.Empty) == TranscodeContainerTypeGuids.Fmpeg4;
    }

    public int AddStream(IMFMediaType targetMediaType)
    {
        var major = targetMediaType.Get<Guid>(MediaTypeAttributeKeys.MajorType);
        var sub = targetMediaType.Get<Guid>(MediaTypeAttributeKeys.Subtype);
        if (major == MediaTypeGuids.Video && sub == VideoFormatGuids.H264 && _video < 0) _video = _outputs.Count;
        else if (major == MediaTypeGuids.Audio && sub == AudioFormatGuids.Aac && _audio < 0) _audio = _outputs.Count;
        else throw new NotSupportedException("This sink writer takes one H.264 video stream and one AAC audio stream.");
        var copy = new IMFMediaType();
        foreach (var k in new[] { MediaTypeAttributeKeys.AvgBitrate, MediaTypeAttributeKeys.AudioAvgBytesPerSecond })
            copy.Set(k, targetMediaType.Get(k, 0u));
        _outputs.Add(copy);
        return _outputs.Count - 1;
    }

    public void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters)
    {
        var sub = inputMediaType.Get<Guid>(MediaTypeAttributeKeys.Subtype);
        if (streamIndex == _video && sub == VideoFormatGuids.Rgb32)
        {
            (_w, _h) = Unpack(inputMediaType.Get<ulong>(MediaTypeAttributeKeys.FrameSize));
            var (num, den) = Unpack(inputMediaType.Get<ulong>(MediaTypeAttributeKeys.FrameRate));
            _fpsNum = num; _fpsDen = den;
        }
        else if (streamIndex == _audio && sub == AudioFormatGuids.Pcm && inputMediaType.Get<uint>(MediaTypeAttributeKeys.AudioBitsPerSample) == 16)
        {
            _aRate = (int)inputMediaType.Get<uint>(MediaTypeAttributeKeys.AudioSamplesPerSecond);
            _aChannels = (int)inputMediaType.Get<uint>(MediaTypeAttributeKeys.AudioNumChannels);
            _aBlock = (int)inputMediaType.Get<uint>(MediaTypeAttributeKeys.AudioBlockAlignment);
            _aBytesPerSec = (int)inputMediaType.Get<uint>(MediaTypeAttributeKeys.AudioAvgBytesPerSecond);
        }
        else throw new NotSupportedException("Input must be RGB32 video or 16-bit PCM audio for an added stream.");
    }

    public void BeginWriting()
    {
        if (_video < 0 || _w <= 0 || _fpsNum <= 0 || (_audio >= 0 && _aRate <= 0))
            throw new InvalidOperationException("MF_E_INVALIDREQUEST: every stream needs its input media type first.");
        uint bitrate = _outputs[_video].Get(MediaTypeAttributeKeys.AvgBitrate, 0u);
        _ffmpeg = Run($"-f rawvideo -pix_fmt bgra -video_size {_w}x{_h} -framerate {_fpsNum}/{_fpsDen} -i pipe:0 " +
            $"-c:v libx264 -preset veryfast -pix_fmt yuv420p -g {Math.Max(1, _fpsNum / _fpsDen)} " +
            (bitrate > 0 ? $"-b:v {bitrate} " : "") + Container() + Quote(_path), input: true);
        if (_audio >= 0) _pcm = new FileStream(_path + ".pcm", FileMode.Create, FileAccess.Write, FileShare.None);
    }

    public void WriteSample(int streamIndex, IMFSample sample)
    {
        if (_ffmpeg is null) throw new InvalidOperationException("MF_E_INVALIDREQUEST: BeginWriting was not called.");
        var data = sample.Buffers.SelectMany(b => { var a = new byte[b.CurrentLength]; Marshal.Copy(b.Data, a, 0, a.Length); return a; }).ToArray();
        if (streamIndex == _video)
        {
            if (data.Length != _w * _h * 4) throw new ArgumentException($"A video sample must hold {_w}x{_h} RGB32 pixels.");
            // Each sample takes the frame slot nearest its time. Slots it skipped show the previous
            // frame again; a second sample in the same slot replaces the first.
            long slot = (sample.SampleTime * _fpsNum + Hns * _fpsDen / 2) / (Hns * _fpsDen);
            if (_pending is not null && slot > _pendingSlot) WriteFrames(slot);
            else slot = Math.Max(slot, _pendingSlot);
            _pending = data; _pendingSlot = slot; _pendingDur = sample.SampleDuration;
        }
        else if (streamIndex == _audio)
        {
            // Audio is placed by its time too: a gap becomes silence, an overlap is cut off.
            long at = sample.SampleTime * _aBytesPerSec / Hns;
            at -= at % _aBlock;
            if (at > _pcmBytes) _pcm!.Write(new byte[at - _pcmBytes], 0, (int)(at - _pcmBytes));
            int skip = (int)Math.Min(data.Length, Math.Max(0, _pcmBytes - at));
            _pcm!.Write(data, skip, data.Length - skip);
            _pcmBytes = Math.Max(_pcmBytes, at) + data.Length - skip;
        }
        else throw new ArgumentOutOfRangeException(nameof(streamIndex));
    }

#pragma warning disable CS0465 // the real sink writer's method is named Finalize
    public void Finalize()
#pragma warning restore CS0465
    {
        if (_ffmpeg is null) throw new InvalidOperationException("MF_E_INVALIDREQUEST: BeginWriting was not called.");
        if (_pending is null) throw new InvalidOperationException("MF_E_SINK_NO_SAMPLES_PROCESSED: no video sample was written.");
        // The last frame lasts its own duration, at least one slot.
        WriteFrames(_pendingSlot + Math.Max(1, (_pendingDur * _fpsNum + Hns * _fpsDen / 2) / (Hns * _fpsDen)));
        _pending = null;
        _ffmpeg.StandardInput.Close();
        Wait(_ffmpeg);
        if (_pcm is null) return;
        _pcm.Dispose();
        uint aacBitrate = _outputs[_audio].Get(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, 0u) * 8;
        string muxed = _path + ".mux";
        Wait(Run($"-i {Quote(_path)} -f s16le -ar {_aRate} -ac {_aChannels} -i {Quote(_path + ".pcm")} -map 0:v -map 1:a " +
            $"-c:v copy -c:a aac " + (aacBitrate > 0 ? $"-b:a {aacBitrate} " : "") + Container() + Quote(muxed), input: false));
        File.Delete(_path);
        File.Move(muxed, _path);
        File.Delete(_path + ".pcm");
        _pcm = null;
    }

    // Without Finalize the file stays as far as ffmpeg got (a fragmented MP4 plays up to its last
    // fragment), as when a real sink writer is released unfinished.
    public void Dispose()
    {
        try { if (_ffmpeg is { HasExited: false }) _ffmpeg.Kill(); } catch (InvalidOperationException) { }
        _ffmpeg?.Dispose();
        if (_pcm is null) return;
        _pcm.Dispose();
        File.Delete(_path + ".pcm");
    }

    private void WriteFrames(long untilSlot)
    {
        try
        {
            for (; _written < untilSlot; _written++) _ffmpeg!.StandardInput.BaseStream.Write(_pending!, 0, _pending!.Length);
        }
        catch (IOException ex) { throw new SharpGenException(Result.Fail, "ffmpeg stopped taking frames: " + Log(), ex); }
    }

    private string Container() => "-f mp4 " + (_fragmented ? "-movflags frag_keyframe+empty_moov+default_base_moof " : "");

    private Process Run(string args, bool input)
    {
        var p = new Process
        {
            StartInfo = new ProcessStartInfo("ffmpeg", "-hide_banner -nostats -loglevel error -y " + args)
            { UseShellExecute = false, RedirectStandardInput = input, RedirectStandardError = true },
        };
        p.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (_log) _log.AppendLine(e.Data); };
        p.Start();
        p.BeginErrorReadLine();
        return p;
    }

    private void Wait(Process p)
    {
        p.WaitForExit();
        if (p.ExitCode != 0) throw new SharpGenException(Result.Fail, $"ffmpeg failed ({p.ExitCode}): {Log()}", null);
    }

    private string Log() { lock (_log) return _log.ToString().Trim(); }
    private static string Quote(string s) => "\"" + s.Replace("\"", "\\\"") + "\" ";
    private static (int Hi, int Lo) Unpack(ulong v) => ((int)(v >> 32), (int)(uint)v);
}
