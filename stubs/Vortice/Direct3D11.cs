// Stand-in for Vortice.Direct3D11 (the Direct3D 11 device the Control's presenter draws with; no
// GPU and no Direct3D exist here). Creating a device succeeds; the device, its context, the
// shaders, views and sampler accept every call and draw nothing. A texture keeps in memory what is
// written into it through Map and hands it back on the next Map.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct3D11;

public static class D3D11
{
    /// <summary>
    /// This stub ignores its arguments and always succeeds, unlike Direct3D 11, which fails when no
    /// device can be made with the requested driver type and feature levels.
    /// </summary>
    public static Result D3D11CreateDevice(ComObject? adapter, DriverType driverType, DeviceCreationFlags flags,
        FeatureLevel[]? featureLevels, out ID3D11Device device)
    {
        device = new ID3D11Device(IntPtr.Zero);
        return Result.Ok;
    }
}

public sealed class ID3D11Device(IntPtr nativePtr) : ComObject(nativePtr)
{
    public ID3D11DeviceContext ImmediateContext { get; } = new(IntPtr.Zero);

    public ID3D11Texture2D CreateTexture2D(Format format, uint width, uint height, uint arraySize = 1, uint mipLevels = 0,
        BindFlags bindFlags = BindFlags.ShaderResource, ResourceUsage usage = ResourceUsage.Default,
        CpuAccessFlags cpuAccessFlags = CpuAccessFlags.None) => new(format, width, height);

    public ID3D11ShaderResourceView CreateShaderResourceView(ID3D11Texture2D resource,
        ShaderResourceViewDescription? description = null) => new(IntPtr.Zero);

    public ID3D11RenderTargetView CreateRenderTargetView(ID3D11Texture2D resource) => new(IntPtr.Zero);

    public ID3D11VertexShader CreateVertexShader(byte[] shaderBytecode) => new(IntPtr.Zero);

    public ID3D11PixelShader CreatePixelShader(byte[] shaderBytecode) => new(IntPtr.Zero);

    public ID3D11SamplerState CreateSamplerState(SamplerDescription description) => new(IntPtr.Zero);
}

public sealed class ID3D11DeviceContext(IntPtr nativePtr) : ComObject(nativePtr)
{
    public MappedSubresource Map(ID3D11Texture2D resource, uint subresource, MapMode mode) => resource.Map();

    public void Unmap(ID3D11Texture2D resource, uint subresource) => resource.Unmap();

    public void ClearRenderTargetView(ID3D11RenderTargetView renderTargetView, Color4 color)
    {
    }

    public void OMSetRenderTargets(ID3D11RenderTargetView renderTargetView)
    {
    }

    public void RSSetViewport(Viewport viewport)
    {
    }

    public void IASetPrimitiveTopology(PrimitiveTopology topology)
    {
    }

    public void VSSetShader(ID3D11VertexShader? vertexShader)
    {
    }

    public void PSSetShader(ID3D11PixelShader? pixelShader)
    {
    }

    public void PSSetSampler(uint slot, ID3D11SamplerState? sampler)
    {
    }

    public void PSSetShaderResource(uint slot, ID3D11ShaderResourceView? shaderResourceView)
    {
    }

    public void Draw(uint vertexCount, uint startVertexLocation)
    {
    }
}

[Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c")]
public sealed class ID3D11Texture2D : ComObject
{
    private readonly int _rowPitch;
    private readonly int _height;
    private byte[]? _pixels;
    private GCHandle _mapped;

    public ID3D11Texture2D(IntPtr nativePtr) : base(nativePtr)
    {
    }

    internal ID3D11Texture2D(Format format, uint width, uint height) : base(IntPtr.Zero)
    {
        int bytesPerPixel = format switch { Format.R8_UNorm => 1, Format.R8G8_UNorm => 2, _ => 4 };
        // In this stub a row is exactly width times pixel size, and arraySize is ignored, so an
        // array texture holds only one slice; a Direct3D 11 driver may pad RowPitch wider than a
        // row.
        _rowPitch = (int) width * bytesPerPixel;
        _height = (int) height;
    }

    internal MappedSubresource Map()
    {
        // Mapping with WriteDiscard hands back the bytes written last time in this stub, while
        // Direct3D 11 leaves the mapped contents undefined.
        _pixels ??= new byte[_rowPitch * _height];
        _mapped = GCHandle.Alloc(_pixels, GCHandleType.Pinned);
        return new MappedSubresource(_mapped.AddrOfPinnedObject(), (uint) _rowPitch);
    }

    internal void Unmap()
    {
        if (_mapped.IsAllocated)
        {
            _mapped.Free();
        }
    }
}

public sealed class ID3D11ShaderResourceView(IntPtr nativePtr) : ComObject(nativePtr);

public sealed class ID3D11RenderTargetView(IntPtr nativePtr) : ComObject(nativePtr);

public sealed class ID3D11VertexShader(IntPtr nativePtr) : ComObject(nativePtr);

public sealed class ID3D11PixelShader(IntPtr nativePtr) : ComObject(nativePtr);

public sealed class ID3D11SamplerState(IntPtr nativePtr) : ComObject(nativePtr);

public readonly struct MappedSubresource(IntPtr dataPointer, uint rowPitch)
{
    public IntPtr DataPointer { get; } = dataPointer;
    public uint RowPitch { get; } = rowPitch;
}

public readonly struct ShaderResourceViewDescription(ShaderResourceViewDimension viewDimension, Format format,
    uint mostDetailedMip, uint mipLevels, uint firstArraySlice, uint arraySize)
{
    public ShaderResourceViewDimension ViewDimension { get; } = viewDimension;
    public Format Format { get; } = format;
    public uint MostDetailedMip { get; } = mostDetailedMip;
    public uint MipLevels { get; } = mipLevels;
    public uint FirstArraySlice { get; } = firstArraySlice;
    public uint ArraySize { get; } = arraySize;
}

public readonly struct SamplerDescription
{
    /// <summary>Linear filtering, clamped addressing: the stand-in samples nothing, so it holds no field.</summary>
    public static readonly SamplerDescription LinearClamp = new();
}

[Flags]
public enum DeviceCreationFlags
{
    BgraSupport = 0x20
}

[Flags]
public enum BindFlags
{
    ShaderResource = 0x8
}

public enum ResourceUsage
{
    Default = 0,
    Dynamic = 2
}

[Flags]
public enum CpuAccessFlags
{
    None = 0,
    Write = 0x10000
}

public enum MapMode
{
    WriteDiscard = 4
}
