using System;
using System.Drawing;

namespace Mivozo.Core;

/// <param name="Area">Physical-pixel region to record. Even W/H required (x264).</param>
public sealed record RecordOptions(
    Rectangle Area,
    string OutputPath,
    int Fps = 30,
    int VideoBitrate = 6_000_000,
    bool Cursor = true,
    bool SystemAudio = false,
    EngineKind Engine = EngineKind.Auto,
    nint Window = default,         // hwnd: capture this window (and follow it) instead of Area
    bool CrashSafe = true,         // fragmented MP4 — recoverable after a kill
    int QueueFrames = 8);
