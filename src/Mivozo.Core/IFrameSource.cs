using System;

namespace Mivozo.Core;

/// <summary>Capture engines, in EngineFactory's ladder order for Auto: WGC → DXGI → GDI.</summary>
public enum EngineKind { Auto, Wgc, Dxgi, Gdi }

/// <summary>A source of BGRA frames of a fixed size.</summary>
public interface IFrameSource : IDisposable
{
    int Width { get; }
    int Height { get; }

    /// <summary>Copies the current frame into <paramref name="dest"/> (Width*Height*4 BGRA bytes).</summary>
    bool TryGrab(byte[] dest, bool includeCursor);
}
