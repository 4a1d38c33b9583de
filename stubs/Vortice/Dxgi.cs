// Stand-in for Vortice.DXGI (net8-only, no GPU here): only the members DxgiFrameSource and
// WgcFrameSource call. This machine has no DXGI adapter, so enumeration answers
// DXGI_ERROR_NOT_FOUND as a real SharpGen Result and callers fall back as they would on Windows.
using SharpGen.Runtime;

namespace Vortice.DXGI;

public static class ResultCode
{
    public static readonly Result NotFound = new(0x887A0002u);
    public static readonly Result Unsupported = new(0x887A0004u);
    public static readonly Result WaitTimeout = new(0x887A0027u);

    static ResultCode()
    {
        Result.Register(NotFound, "DXGI", "DXGI_ERROR_NOT_FOUND", nameof(NotFound), "No DXGI adapter or output was found.");
        Result.Register(Unsupported, "DXGI", "DXGI_ERROR_UNSUPPORTED", nameof(Unsupported), "No hardware Direct3D device is available.");
        Result.Register(WaitTimeout, "DXGI", "DXGI_ERROR_WAIT_TIMEOUT", nameof(WaitTimeout), "The wait timed out.");
    }
}

public static class DXGI
{
    /// <summary>
    /// Never fails here and wraps a null native pointer, whereas Vortice creates a real DXGI
    /// factory.
    /// </summary>
    public static T CreateDXGIFactory1<T>() where T : IDXGIFactory1
        => (T)new IDXGIFactory1(0);
}

public enum Format : uint { B8G8R8A8_UNorm = 87 }

public readonly struct SampleDescription(uint count, uint quality)
{
    public uint Count { get; } = count;
    public uint Quality { get; } = quality;
}

public struct OutputDescription { public RawRect DesktopCoordinates; }

public struct OutduplFrameInfo { public long LastPresentTime; }

public class IDXGIObject(nint nativePtr) : ComObject(nativePtr);

public class IDXGIFactory1(nint nativePtr) : IDXGIObject(nativePtr)
{
    // There is no adapter on this machine: index 0 is already past the end.
    public Result EnumAdapters1(uint adapter, out IDXGIAdapter1 adapterOut)
    {
        adapterOut = null!;
        return ResultCode.NotFound;
    }
}

public class IDXGIAdapter(nint nativePtr) : IDXGIObject(nativePtr)
{
    /// <summary>
    /// Throws here, instead of returning a Result as Vortice's EnumOutputs does.
    /// </summary>
    public Result EnumOutputs(uint output, out IDXGIOutput outputOut) => throw new NotSupportedException("No DXGI adapter here.");
}

public class IDXGIAdapter1(nint nativePtr) : IDXGIAdapter(nativePtr);

public class IDXGIOutput(nint nativePtr) : IDXGIObject(nativePtr)
{
    /// <summary>
    /// Throws here, whereas Vortice reads the output's description.
    /// </summary>
    public OutputDescription Description => throw new NotSupportedException("No DXGI output here.");
}

public class IDXGIOutput1(nint nativePtr) : IDXGIOutput(nativePtr)
{
    public IDXGIOutputDuplication DuplicateOutput(ComObject device) => throw new NotSupportedException("No DXGI output here.");
}

public class IDXGIOutputDuplication(nint nativePtr) : IDXGIObject(nativePtr)
{
    public Result AcquireNextFrame(uint timeoutInMilliseconds, out OutduplFrameInfo frameInfo, out IDXGIResource desktopResource)
        => throw new NotSupportedException("No DXGI output here.");
    public Result ReleaseFrame() => throw new NotSupportedException("No DXGI output here.");
}

public class IDXGIResource(nint nativePtr) : IDXGIObject(nativePtr);

public class IDXGIDevice(nint nativePtr) : IDXGIObject(nativePtr);
