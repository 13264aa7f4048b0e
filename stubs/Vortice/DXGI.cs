// Stand-in for Vortice.DXGI (the DXGI factory and swap chains of Windows, absent here). The swap
// chain keeps its size and format and hands out back buffers of that size; Present shows nothing.
// Enum values are those of the Windows headers, for the members the code names.
using SharpGen.Runtime;
using Vortice.Direct3D11;

namespace Vortice.DXGI;

public static class DXGI
{
    public static T CreateDXGIFactory1<T>() where T : ComObject => ComObject.Create<T>(IntPtr.Zero);
}

public sealed class IDXGIFactory2(IntPtr nativePtr) : ComObject(nativePtr)
{
    public IDXGISwapChain1 CreateSwapChainForHwnd(ComObject device, IntPtr hwnd, SwapChainDescription1 description,
        SwapChainFullscreenDescription? fullscreenDescription = null, ComObject? restrictToOutput = null) =>
        new(description.Width, description.Height, description.Format);

    public Result MakeWindowAssociation(IntPtr windowHandle, WindowAssociationFlags flags) => Result.Ok;
}

public sealed class IDXGIDevice1(IntPtr nativePtr) : ComObject(nativePtr)
{
    public uint MaximumFrameLatency { get; set; }
}

public sealed class IDXGISwapChain1 : ComObject
{
    private uint _width;
    private uint _height;
    private Format _format;

    internal IDXGISwapChain1(uint width, uint height, Format format) : base(IntPtr.Zero)
    {
        _width = width;
        _height = height;
        _format = format;
    }

    /// <summary>
    /// This stub gives a new, empty texture on each call and ignores the index, unlike DXGI, which
    /// returns the swap chain's own buffer.
    /// </summary>
    public T GetBuffer<T>(uint buffer) where T : ComObject => (T) (object) new ID3D11Texture2D(_format, _width, _height);

    /// <summary>
    /// This stub ignores the buffer count and never fails, unlike DXGI, which refuses the resize
    /// while back buffers are still referenced.
    /// </summary>
    public Result ResizeBuffers(uint bufferCount, uint width, uint height, Format newFormat)
    {
        _width = width;
        _height = height;
        _format = newFormat;
        return Result.Ok;
    }

    public Result Present(uint syncInterval, PresentFlags flags) => Result.Ok;
}

public struct SwapChainDescription1
{
    public uint Width;
    public uint Height;
    public Format Format;
    public uint BufferCount;
    public Usage BufferUsage;
    public SampleDescription SampleDescription;
    public Scaling Scaling;
    public SwapEffect SwapEffect;
    public AlphaMode AlphaMode;
}

public struct SwapChainFullscreenDescription
{
    public bool Windowed;
}

public struct SampleDescription(uint count, uint quality)
{
    public static readonly SampleDescription Default = new(1, 0);

    public uint Count = count;
    public uint Quality = quality;
}

public enum Format
{
    R8G8_UNorm = 49,
    R8_UNorm = 61,
    B8G8R8A8_UNorm = 87
}

[Flags]
public enum Usage
{
    RenderTargetOutput = 0x20
}

public enum Scaling
{
    Stretch = 0
}

public enum SwapEffect
{
    FlipDiscard = 4
}

public enum AlphaMode
{
    Ignore = 3
}

[Flags]
public enum WindowAssociationFlags
{
    IgnoreAltEnter = 2
}

[Flags]
public enum PresentFlags
{
    None = 0
}
