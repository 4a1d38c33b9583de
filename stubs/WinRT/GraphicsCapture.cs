// Stand-in for the Windows Runtime capture types (Windows.Graphics.Capture and friends), which
// cannot be referenced from net48 on this machine. Only the members WgcFrameSource calls.
// Capture reports unsupported, so EngineFactory moves on to the next engine; the other members
// are never reached and say so.
using System;

namespace Windows.Graphics
{
    public struct SizeInt32 { public int Width; public int Height; }
}

namespace Windows.Graphics.DirectX
{
    public enum DirectXPixelFormat { B8G8R8A8UIntNormalized = 87 }
}

namespace Windows.Graphics.DirectX.Direct3D11
{
    public interface IDirect3DDevice : IDisposable { }
    public interface IDirect3DSurface : IDisposable { }
}

namespace Windows.Graphics.Capture
{
    using Windows.Graphics.DirectX;
    using Windows.Graphics.DirectX.Direct3D11;

    public sealed class GraphicsCaptureSession : IDisposable
    {
        private GraphicsCaptureSession() { }
        /// <summary>No Windows Runtime here: capture is not supported.</summary>
        public static bool IsSupported() => false;
        public bool IsCursorCaptureEnabled { get; set; }
        public void StartCapture() => throw Unsupported();
        public void Dispose() { }
        internal static Exception Unsupported() => new PlatformNotSupportedException("Windows.Graphics.Capture is not available.");
    }

    public sealed class GraphicsCaptureItem
    {
        private GraphicsCaptureItem() { }
        public SizeInt32 Size => throw GraphicsCaptureSession.Unsupported();
    }

    public sealed class Direct3D11CaptureFrame : IDisposable
    {
        private Direct3D11CaptureFrame() { }
        public IDirect3DSurface Surface => throw GraphicsCaptureSession.Unsupported();
        public SizeInt32 ContentSize => throw GraphicsCaptureSession.Unsupported();
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFramePool : IDisposable
    {
        private Direct3D11CaptureFramePool() { }
        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat format, int buffers, SizeInt32 size)
            => throw GraphicsCaptureSession.Unsupported();
        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) => throw GraphicsCaptureSession.Unsupported();
        public Direct3D11CaptureFrame? TryGetNextFrame() => throw GraphicsCaptureSession.Unsupported();
        public void Dispose() { }
    }
}
