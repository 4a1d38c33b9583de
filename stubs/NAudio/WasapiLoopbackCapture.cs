// Stand-in for NAudio.Wasapi's WasapiLoopbackCapture, the loopback of the default output device
// through Windows Core Audio (COM), which this machine lacks. Only the members Mp4Recorder uses.
// It reports the mix format Windows reports for an output device (48 kHz, stereo, 32-bit IEEE
// float) and, between StartRecording and StopRecording, raises DataAvailable in real time with what
// the output plays: silence, as nothing plays here. Each buffer holds the frames due since the
// start by the clock, so the stream does not drift. WaveFormat and WaveInEventArgs are the real
// NAudio.Core types.
using System;
using System.Diagnostics;
using System.Threading;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public class WasapiLoopbackCapture : IDisposable
    {
        private ManualResetEventSlim? _stop;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

        public event EventHandler<WaveInEventArgs>? DataAvailable;

        public void StartRecording()
        {
            var stop = _stop = new ManualResetEventSlim();
            new Thread(() => Capture(stop)) { IsBackground = true, Name = "loopback" }.Start();
        }

        public void StopRecording() => _stop?.Set();

        private void Capture(ManualResetEventSlim stop)
        {
            var clock = Stopwatch.StartNew();
            long frames = 0;
            // The device period of shared-mode Windows audio: a buffer every 10 ms.
            while (!stop.Wait(10))
            {
                long due = (long)(clock.Elapsed.TotalSeconds * WaveFormat.SampleRate) - frames;
                if (due <= 0) continue;
                frames += due;
                var silence = new byte[due * WaveFormat.BlockAlign];
                DataAvailable?.Invoke(this, new WaveInEventArgs(silence, silence.Length));
            }
        }

        public void Dispose() => StopRecording();
    }
}
