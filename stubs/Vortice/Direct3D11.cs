// Stand-in for Vortice.Direct3D11 / Vortice.Direct3D (net8-only, no GPU here): only the members
// DxgiFrameSource and WgcFrameSource call. D3D11CreateDevice fails with DXGI_ERROR_UNSUPPORTED
// (there is no hardware device), as a real SharpGen Result.
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;

namespace Vortice.Direct3D
{
    public enum DriverType { Unknown = 0, Hardware = 1 }
    public enum FeatureLevel { Level_11_0 = 0xb000 }
}

namespace Vortice.Direct3D11
{
    public static class D3D11
    {
        public static Result D3D11CreateDevice(IDXGIAdapter? adapter, DriverType driverType, DeviceCreationFlags flags,
            FeatureLevel[] featureLevels, out ID3D11Device device, out ID3D11DeviceContext immediateContext)
        {
            device = null!;
            immediateContext = null!;
            return ResultCode.Unsupported;
        }
    }

    [Flags] public enum DeviceCreationFlags : uint { None = 0, BgraSupport = 0x20 }
    public enum ResourceUsage { Default = 0, Staging = 3 }
    [Flags] public enum CpuAccessFlags : uint { None = 0, Read = 0x20000 }
    public enum MapMode { Read = 1 }
    [Flags] public enum MapFlags { None = 0 }

    public struct Texture2DDescription
    {
        public uint Width, Height, MipLevels, ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public CpuAccessFlags CPUAccessFlags;
    }

    public struct MappedSubresource
    {
        public nint DataPointer;
        public uint RowPitch, DepthPitch;
    }

    public class ID3D11DeviceChild(nint nativePtr) : ComObject(nativePtr);
    public class ID3D11Resource(nint nativePtr) : ID3D11DeviceChild(nativePtr);
    public class ID3D11Texture2D(nint nativePtr) : ID3D11Resource(nativePtr);

    public class ID3D11Device(nint nativePtr) : ComObject(nativePtr)
    {
        /// <summary>
        /// Always throws here, whereas Vortice's CreateTexture2D creates the texture on the device.
        /// </summary>
        public ID3D11Texture2D CreateTexture2D(ref readonly Texture2DDescription description)
            => throw new NotSupportedException("No Direct3D 11 device here.");
    }

    public class ID3D11DeviceContext(nint nativePtr) : ID3D11DeviceChild(nativePtr)
    {
        /// <summary>
        /// CopyResource, Map and Unmap all throw here; in Vortice they copy, map and unmap GPU
        /// resources.
        /// </summary>
        public void CopyResource(ID3D11Resource dstResource, ID3D11Resource srcResource)
            => throw new NotSupportedException("No Direct3D 11 device here.");
        public MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode, MapFlags flags = MapFlags.None)
            => throw new NotSupportedException("No Direct3D 11 device here.");
        public void Unmap(ID3D11Resource resource, uint subresource)
            => throw new NotSupportedException("No Direct3D 11 device here.");
    }
}
