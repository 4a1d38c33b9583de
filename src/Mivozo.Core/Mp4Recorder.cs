/*
 * Records a screen region to an MP4 file through a Media Foundation sink writer, with optional
 * loopback system audio. Start sets up the H.264 output and RGB32 input video streams, plus AAC
 * output and PCM input when audio is on, then begins writing. It preallocates frame buffers and
 * launches a capture thread and an encode thread that pass pooled buffers through a bounded queue.
 * WASAPI callbacks and a 20 ms timer write audio and pad silence so the audio byte count keeps
 * pace with the stopwatch. Stop, called after Start, ends the threads, pads the last audio,
 * finalizes the file and returns the counts.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Vortice.MediaFoundation;

namespace Mivozo.Core;

/// <summary>
/// Result returned by Stop; EncoderStalled is set when the watchdog fired, the encoder did not
/// drain within ten seconds, or finalizing did not finish within ten seconds.
/// </summary>
public sealed record RecordResult(
    string Path, double Seconds, int FramesWritten, int FramesDropped,
    EngineKind Engine, double CpuSeconds, bool EncoderStalled);

/// <summary>
/// Backpressured streaming MP4 recorder.
/// Threads: capture (governed, fresh-frame grabbing) → bounded BlockingCollection → encoder (IMFSinkWriter.WriteSample).
/// Audio: WASAPI loopback AAC with wall-clock silence top-up.
/// Optional fragmented MP4 container for crash resilience.
/// </summary>
public sealed class Mp4Recorder : IDisposable
{
    /// <summary>
    /// Media Foundation sample times and durations are in 100 ns units, so one second is 10,000,000
    /// of them.
    /// </summary>
    private const long HnsPerSec = 10_000_000;
    private readonly RecordOptions _o;
    private readonly int _w, _h;
    private readonly Rectangle _area;

    private IMFSinkWriter? _writer;
    /// <summary>
    /// The audio stream index stays -1 unless SystemAudio adds a stream.
    /// </summary>
    private int _vStream, _aStream = -1;

    private Thread? _captureThread, _encodeThread;
    private IFrameSource? _src;   // until the capture thread takes it over
    private volatile bool _stop;
    private readonly Stopwatch _clock = new();
    
    /// <summary>
    /// Data is a pooled buffer of width*height*4 bytes; Ts and Dur are in 100 ns units.
    /// </summary>
    private sealed record Frame(byte[] Data, long Ts, long Dur);
    private BlockingCollection<Frame>? _queue;
    /// <summary>
    /// The pool holds QueueFrames+2 buffers, so capture can hold one and the encoder one while the
    /// queue is full.
    /// </summary>
    private ConcurrentQueue<byte[]>? _free;
    private long _lastEncodeTick = Stopwatch.GetTimestamp();

    private WasapiLoopbackCapture? _loop;
    /// <summary>
    /// _aLock orders the audio callback, the silence timer and Stop around _audioBytesWritten;
    /// _lock keeps sink-writer writes and Finalize from overlapping.
    /// </summary>
    private readonly object _aLock = new(), _lock = new();
    /// <summary>
    /// Counts every PCM byte written, silence included; audio timestamps are computed from it, not
    /// from the clock.
    /// </summary>
    private long _audioBytesWritten;
    private WaveFormat? _aFmt;

    private int _frames, _dropped;
    private volatile bool _stalled;
    private Exception? _error;
    private EngineKind _engineUsed;
    private TimeSpan _cpuStart;
    private Timer? _silenceTimer, _watchdog;
    private bool _disposed;

    public Mp4Recorder(RecordOptions o)
    {
        _o = o;
        var area = CaptureTarget.ToEven(o.Area);
        // Sizes are checked after ToEven, so the dimensions that reach the encoder are the
        // adjusted ones.
        if (area.Width < 16 || area.Height < 16) throw new ArgumentException("Capture area too small (min 16x16).");
        _w = area.Width; _h = area.Height; _area = area;
    }

    public bool IsRunning => _captureThread?.IsAlive == true;
    public double ElapsedSeconds => _clock.Elapsed.TotalSeconds;
    public int QueueDepth => _queue?.Count ?? 0;
    public EngineKind EngineUsed => _engineUsed;

    public void Start()
    {
        _cpuStart = Process.GetCurrentProcess().TotalProcessorTime;
        // The source is also kept in _src so Dispose can release it when no capture thread was
        // ever created.
        var src = _src = EngineFactory.Create(_o.Engine, _area, _o.Cursor, out _engineUsed, _o.Window);
        MediaFactory.MFStartup(false).CheckError();

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_o.OutputPath))!);

        
        var attrs = MediaFactory.MFCreateAttributes(4);
        attrs.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u);
        attrs.Set(SinkWriterAttributeKeys.ReadwriteDisableConverters, 0u);
        attrs.Set(SinkWriterAttributeKeys.DisableThrottling, 1u);
        // CrashSafe switches the container to fragmented MP4.
        if (_o.CrashSafe)
            attrs.Set(TranscodeAttributeKeys.TranscodeContainertype, TranscodeContainerTypeGuids.Fmpeg4);
        _writer = MediaFactory.MFCreateSinkWriterFromURL(Path.GetFullPath(_o.OutputPath), null, attrs);

        using (var vOut = MediaFactory.MFCreateMediaType())
        {
            vOut.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            vOut.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            vOut.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)_o.VideoBitrate);
            vOut.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            vOut.Set(MediaTypeAttributeKeys.FrameSize, Pack(_w, _h));
            vOut.Set(MediaTypeAttributeKeys.FrameRate, Pack(_o.Fps, 1));
            vOut.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
            _vStream = _writer.AddStream(vOut);
        }
        using (var vIn = MediaFactory.MFCreateMediaType())
        {
            vIn.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            vIn.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
            vIn.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            vIn.Set(MediaTypeAttributeKeys.FrameSize, Pack(_w, _h));
            vIn.Set(MediaTypeAttributeKeys.FrameRate, Pack(_o.Fps, 1));
            vIn.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
            // The stride is four bytes per pixel with no row padding; a 1280-wide area gives 5120.
            vIn.Set(MediaTypeAttributeKeys.DefaultStride, (uint)_w * 4);
            _writer.SetInputMediaType(_vStream, vIn, null);
        }

        if (_o.SystemAudio)
        {
            _loop = new WasapiLoopbackCapture();
            var wfx = _loop.WaveFormat;
            // Audio is always fed to the encoder as 16-bit PCM at the loopback rate and channel
            // count; OnAudio converts float input.
            _aFmt = new WaveFormat(wfx.SampleRate, 16, wfx.Channels);
            using (var aOut = MediaFactory.MFCreateMediaType())
            {
                aOut.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                aOut.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac);
                aOut.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                aOut.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)_aFmt.SampleRate);
                aOut.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)_aFmt.Channels);
                // 20,000 bytes per second is a 160 kbps AAC target.
                aOut.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, 20000u);
                aOut.Set(MediaTypeAttributeKeys.AudioBlockAlignment, 1u);
                _aStream = _writer.AddStream(aOut);
            }
            using (var aIn = MediaFactory.MFCreateMediaType())
            {
                aIn.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                aIn.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
                aIn.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                aIn.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)_aFmt.SampleRate);
                aIn.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)_aFmt.Channels);
                aIn.Set(MediaTypeAttributeKeys.AudioBlockAlignment, (uint)_aFmt.BlockAlign);
                aIn.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)_aFmt.AverageBytesPerSecond);
                _writer.SetInputMediaType(_aStream, aIn, null);
            }
        }

        _writer.BeginWriting();

        _queue = new BlockingCollection<Frame>(_o.QueueFrames);
        _free = new ConcurrentQueue<byte[]>();
        // Each buffer holds one RGB32 frame; with QueueFrames 30 at 1920x1080 that is 32 buffers
        // of 8,294,400 bytes.
        for (int i = 0; i < _o.QueueFrames + 2; i++) _free.Enqueue(new byte[_w * _h * 4]);

        // The clock starts before audio and threads so video timestamps and audio padding share
        // one zero point.
        _clock.Start();
        if (_loop is not null)
        {
            _loop.DataAvailable += OnAudio;
            _loop.StartRecording();
            // Runs every 20 ms to fill stretches in which the loopback raises no callbacks.
            _silenceTimer = new Timer(TopUpSilence, null, 20, 20);
        }

        _encodeThread = new Thread(EncodeLoop) { IsBackground = true, Name = "mivozo-encode" };
        _captureThread = new Thread(() => CaptureLoop(src)) { IsBackground = true, Name = "mivozo-capture", Priority = ThreadPriority.AboveNormal };
        _encodeThread.Start(); _captureThread.Start();
        _watchdog = new Timer(Watchdog, null, 1000, 1000);
    }

    private void CaptureLoop(IFrameSource src)
    {
        // Any capture failure stores the error and sets _stop; the outer finally completes the
        // queue so the encoder drains what is left and exits.
        try
        {
            // WaitForNext paces the loop to the frame rate, and its return value is added to the
            // dropped count.
            var gov = new FrameRateGovernor(_o.Fps);
            long frameDur = HnsPerSec / _o.Fps;
            long prevTs = -frameDur;
            int errs = 0; bool blackChecked = false;
            try
            {
                while (!_stop)
                {
                    // An empty pool means every buffer is queued or encoding, so this frame slot
                    // is skipped and counted as dropped.
                    if (!_free!.TryDequeue(out var buffer)) { _dropped++; _dropped += gov.WaitForNext(); continue; }
                    bool grabbed = false;
                    try { grabbed = src.TryGrab(buffer, _o.Cursor); errs = 0; }
                    catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or COMException)
                    {
                        // errs resets after each TryGrab that does not throw; more than 20
                        // failures in a row rethrow and end the recording, otherwise the engine is
                        // rebuilt after 250 ms.
                        if (++errs > 20) throw;
                        src.Dispose(); Thread.Sleep(250);
                        src = EngineFactory.Create(_engineUsed, _area, _o.Cursor, out _engineUsed, _o.Window);
                    }
                    if (grabbed && !blackChecked)
                    {
                        // During the first 1.5 s blank frames are discarded until a non-blank one
                        // arrives; after that every grabbed frame is kept and the check stops.
                        if (Screenshot.IsBlank(buffer) && _clock.ElapsedMilliseconds < 1500) grabbed = false;
                        else blackChecked = true;
                    }
                    if (grabbed)
                    {
                        // Stopwatch ticks become 100 ns units; at a frequency of 10,000,000 the
                        // value is unchanged.
                        long ts = _clock.ElapsedTicks * HnsPerSec / Stopwatch.Frequency;
                        if (ts <= prevTs) ts = prevTs + 1; // enforce strictly increasing
                        // TryAdd does not block: a full queue means the encoder is behind, so the
                        // frame is dropped and its buffer goes back to the pool.
                        if (_queue!.TryAdd(new Frame(buffer, ts, frameDur))) { prevTs = ts; Interlocked.Increment(ref _frames); }
                        else { _free!.Enqueue(buffer); _dropped++; }
                    }
                    else _free!.Enqueue(buffer);
                    _dropped += gov.WaitForNext();
                }
            }
            finally { src.Dispose(); }
        }
        catch (Exception ex) { _error = ex; _stop = true; }
        finally { _queue?.CompleteAdding(); }
    }

    private void EncodeLoop()
    {
        try
        {
            // Blocks until a frame arrives or adding is completed, so frames still queued after
            // capture stops are written before the loop ends.
            foreach (var f in _queue!.GetConsumingEnumerable())
            {
                WriteSample(_vStream, f.Data, f.Data.Length, f.Ts, f.Dur);
                // WriteSample has already copied the data, so the buffer can be reused at once.
                _free!.Enqueue(f.Data);
                Interlocked.Exchange(ref _lastEncodeTick, Stopwatch.GetTimestamp());
            }
        }
        catch (Exception ex) { _error ??= ex; _stop = true; }
    }

    private void Watchdog(object? s)
    {
        // While stopping, idle or with an empty queue, the tick is refreshed so waiting for frames
        // never counts as a stall.
        if (_stop || _queue is null || _queue.Count == 0)
        {
            Interlocked.Exchange(ref _lastEncodeTick, Stopwatch.GetTimestamp());
            return;
        }
        double idle = (Stopwatch.GetTimestamp() - Interlocked.Read(ref _lastEncodeTick)) / (double)Stopwatch.Frequency;
        // More than eight seconds with frames pending and none encoded marks the encoder stalled
        // and stops capture.
        if (idle > 8.0) { _stalled = true; _stop = true; }
    }

    // ---------------- sink writer ----------------

    private void WriteSample(int stream, byte[] data, int len, long ts, long dur)
    {
        // The bytes are copied into a new Media Foundation buffer; CurrentLength tells the sink
        // how many of them are valid.
        using var buf = MediaFactory.MFCreateMemoryBuffer(len);
        buf.Lock(out nint pp, out _, out _);
        try { Marshal.Copy(data, 0, pp, len); } finally { buf.Unlock(); }
        buf.CurrentLength = len;
        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buf);
        sample.SampleTime = ts;
        sample.SampleDuration = dur;
        lock (_lock) _writer!.WriteSample(stream, sample);
    }

    private void TopUpSilence(object? _)
    {
        // TryEnter makes the timer skip a tick while OnAudio or Stop holds the audio lock instead
        // of piling up.
        if (_stop || _aFmt is null || !Monitor.TryEnter(_aLock)) return;
        try
        {
            // Bytes that should exist by now, rounded down to whole sample blocks; at 192,000
            // bytes per second and 2.5 s this is 480,000.
            long want = (long)(_clock.Elapsed.TotalSeconds * _aFmt.AverageBytesPerSecond);
            want -= want % _aFmt.BlockAlign;
            long missing = want - _audioBytesWritten;
            // Pads only a gap over 1/25 s, which is 7,680 bytes at 192,000 bytes per second,
            // trimmed to whole blocks.
            if (missing > _aFmt.AverageBytesPerSecond / 25) WriteAudioChunk(new byte[missing - missing % _aFmt.BlockAlign]);
        }
        catch (Exception ex) { _error ??= ex; }
        finally { Monitor.Exit(_aLock); }
    }

    private void OnAudio(object? s, WaveInEventArgs e)
    {
        if (_stop || e.BytesRecorded == 0 || _aFmt is null) return;
        lock (_aLock)
        {
            try
            {
                var src = _loop!.WaveFormat;
                // Float or 32-bit loopback data is converted; other formats are copied as they
                // are.
                byte[] pcm = (src.Encoding == WaveFormatEncoding.IeeeFloat || src.BitsPerSample == 32)
                    ? FloatToPcm16(e.Buffer, e.BytesRecorded)
                    : e.Buffer.AsSpan(0, e.BytesRecorded).ToArray();
                // top up any wall-clock gap first so audio stays aligned
                long want = (long)(_clock.Elapsed.TotalSeconds * _aFmt.AverageBytesPerSecond);
                want -= want % _aFmt.BlockAlign;
                // The incoming chunk is subtracted so only the gap before it is filled; here the
                // threshold is 1/20 s.
                long missing = want - _audioBytesWritten - pcm.Length;
                if (missing > _aFmt.AverageBytesPerSecond / 20)
                    WriteAudioChunk(new byte[missing - missing % _aFmt.BlockAlign]);
                WriteAudioChunk(pcm);
            }
            catch (Exception ex) { _error ??= ex; }
        }
    }

    private void WriteAudioChunk(byte[] pcm)
    {
        // Timestamps follow the byte count: 192,000 bytes written at 192,000 bytes per second
        // gives 10,000,000, one second; every caller holds _aLock.
        long ts = _audioBytesWritten * HnsPerSec / _aFmt!.AverageBytesPerSecond;
        long dur = pcm.Length * HnsPerSec / _aFmt.AverageBytesPerSecond;
        WriteSample(_aStream, pcm, pcm.Length, ts, dur);
        _audioBytesWritten += pcm.Length;
    }

    private static byte[] FloatToPcm16(byte[] src, int len)
    {
        // Four input bytes per float sample become two output bytes; a trailing partial float is
        // ignored.
        int n = len / 4; var dst = new byte[n * 2];
        for (int i = 0; i < n; i++)
        {
            float v = BitConverter.ToSingle(src, i * 4);
            // Scales by 32767 and clamps; 0.5 gives 16383 and 1.5 is clamped to 32767.
            short s = (short)Math.Clamp((int)(v * 32767f), -32768, 32767);
            // Low byte first, little-endian 16-bit PCM.
            dst[i * 2] = (byte)(s & 0xFF); dst[i * 2 + 1] = (byte)(s >> 8);
        }
        return dst;
    }

    // ---------------- shutdown ----------------

    public RecordResult Stop()
    {
        _stop = true;
        // Timers go first so no silence top-up or watchdog runs during shutdown.
        _watchdog?.Dispose(); _silenceTimer?.Dispose();
        if (_loop is not null) { try { _loop.StopRecording(); } catch { } _loop.DataAvailable -= OnAudio; }
        // The capture thread completes the queue on exit, which lets the encoder finish.
        _captureThread?.Join(3000);
        bool drained = _encodeThread?.Join(10_000) ?? true;
        if (!drained) _stalled = true;
        double elapsed = _clock.Elapsed.TotalSeconds;

        bool ok = drained;
        // Audio is padded, the file finalized and the writer released only if the encoder thread
        // ended. Otherwise WriteSample may still be running.
        if (drained)
        {
            lock (_aLock)
            {
                if (_aFmt is not null && _writer is not null)
                {
                    // Final padding runs the audio out to the elapsed time with no threshold, so
                    // audio is not shorter than the video clock.
                    long want = (long)(elapsed * _aFmt.AverageBytesPerSecond);
                    want -= want % _aFmt.BlockAlign;
                    long miss = want - _audioBytesWritten;
                    if (miss > 0) WriteAudioChunk(new byte[miss]);
                }
            }
            // Finalize runs on a pool thread with a ten-second limit; on timeout the writer is not
            // disposed.
            ok = Task.Run(DoFinalize).Wait(10_000);
        }

        if (ok) Dispose();

        double cpu = (Process.GetCurrentProcess().TotalProcessorTime - _cpuStart).TotalSeconds;
        // An error throws only when no frame was written; otherwise the partial recording is
        // returned.
        if (_error is not null && _frames == 0)
            throw new InvalidOperationException("Recording failed: " + _error.Message, _error);
        return new RecordResult(Path.GetFullPath(_o.OutputPath), elapsed, _frames, _dropped, _engineUsed, cpu, _stalled || !ok);
    }

    public void Dispose()
    {
        // Stop calls this after a successful finalize; the flag makes later calls do nothing.
        if (_disposed) return; _disposed = true;
        // Disposed without Stop, the timers and threads are stopped first; a frame source that
        // Start built but handed to no capture thread is released here.
        _stop = true;
        _watchdog?.Dispose(); _silenceTimer?.Dispose();
        _loop?.Dispose();
        if (_captureThread is null) _src?.Dispose();
        _captureThread?.Join(3000);
        // An encoder thread that is still writing keeps the writer, as in Stop.
        if (_encodeThread?.Join(10_000) == false) return;
        _writer?.Dispose();
        // Balances the MFStartup call made in Start.
        MediaFactory.MFShutdown();
    }

    /// <summary>
    /// Packs two values into one 64-bit attribute, high then low; 1920x1080 becomes
    /// 0x0000078000000438.
    /// </summary>
    private static ulong Pack(int hi, int lo) => ((ulong)(uint)hi << 32) | (uint)lo;

    /// <summary>
    /// Holding _lock keeps Finalize from running during a WriteSample.
    /// </summary>
    private void DoFinalize() { lock (_lock) _writer?.Finalize(); }
}
