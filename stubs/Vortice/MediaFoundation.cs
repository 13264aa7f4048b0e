// Stand-in for Vortice.MediaFoundation (Windows Media Foundation, the host of the H.264 codecs;
// absent here). MFStartup and MFShutdown succeed; media types and samples keep their attributes
// and buffers in memory, and memory buffers hold real bytes. No codec (MFT) is registered on this
// host, the truth here: MFTEnumEx finds none for any category, so the decoder's and the encoder's
// TryCreate return null and video travels as JPEG. An activator or transform, had one been made
// from a pointer, fails every call with "class not registered".
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    private const int ClassNotRegistered = unchecked((int) 0x80040154);

    public static Result MFStartup(bool useLightVersion = false) => Result.Ok;

    public static Result MFShutdown() => Result.Ok;

    /// <summary>Lists the registered transforms of a category: none here, so an empty array (null, 0).</summary>
    public static Result MFTEnumEx(Guid guidCategory, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType,
        out IntPtr activates, out uint activateCount)
    {
        activates = IntPtr.Zero;
        activateCount = 0;
        return Result.Ok;
    }

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => new(IntPtr.Zero);

    public static IMFMediaType MFCreateMediaType() => new(IntPtr.Zero);

    public static IMFSample MFCreateSample() => new(IntPtr.Zero);

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new(new byte[maxLength]);

    internal static COMException NoCodec() => new("No Media Foundation transform is registered on this host", ClassNotRegistered);
}

public class IMFAttributes(IntPtr nativePtr) : ComObject(nativePtr)
{
    private const int AttributeNotFound = unchecked((int) 0xC00D36E6);
    private readonly Dictionary<Guid, object> _values = new();

    public void Set(Guid guidKey, Guid value) => _values[guidKey] = value;

    public void Set(Guid guidKey, uint value) => _values[guidKey] = value;

    public void Set(Guid guidKey, ulong value) => _values[guidKey] = value;

    public uint GetUInt32(Guid guidKey) => Get<uint>(guidKey);

    public Guid GetGUID(Guid guidKey) => Get<Guid>(guidKey);

    private T Get<T>(Guid guidKey) =>
        _values.TryGetValue(guidKey, out object? value) && value is T typed
            ? typed
            : throw new COMException("The attribute was not found", AttributeNotFound);
}

public sealed class IMFMediaType(IntPtr nativePtr) : IMFAttributes(nativePtr);

public sealed class IMFActivate(IntPtr nativePtr) : IMFAttributes(nativePtr)
{
    /// <summary>No codec is registered here, so none has a name.</summary>
    public string FriendlyName => string.Empty;

    public T ActivateObject<T>() where T : ComObject => throw MediaFactory.NoCodec();

    public Result ShutdownObject() => Result.Ok;
}

public sealed class IMFTransform(IntPtr nativePtr) : ComObject(nativePtr)
{
    public IMFAttributes Attributes => throw MediaFactory.NoCodec();

    public void ProcessMessage(TMessageType message, UIntPtr param) => throw MediaFactory.NoCodec();

    public void SetInputType(int inputStreamId, IMFMediaType type, int flags) => throw MediaFactory.NoCodec();

    public void SetOutputType(int outputStreamId, IMFMediaType type, int flags) => throw MediaFactory.NoCodec();

    public IMFMediaType GetOutputAvailableType(int outputStreamId, int typeIndex) => throw MediaFactory.NoCodec();

    public OutputStreamInfo GetOutputStreamInfo(int outputStreamId) => throw MediaFactory.NoCodec();

    public void ProcessInput(int inputStreamId, IMFSample sample, int flags) => throw MediaFactory.NoCodec();

    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out uint status) =>
        throw MediaFactory.NoCodec();
}

public sealed class IMFSample(IntPtr nativePtr) : IMFAttributes(nativePtr)
{
    private readonly List<IMFMediaBuffer> _buffers = new();

    /// <summary>Presentation time and duration, in 100 ns units.</summary>
    public long SampleTime { get; set; }
    public long SampleDuration { get; set; }

    public void AddBuffer(IMFMediaBuffer buffer) => _buffers.Add(buffer);

    public IMFMediaBuffer GetBufferByIndex(int index) => _buffers[index];

    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        if (_buffers.Count == 1)
        {
            return _buffers[0];
        }

        byte[] joined = _buffers.SelectMany(buffer => buffer.Bytes.Take(buffer.CurrentLength)).ToArray();
        return new IMFMediaBuffer(joined) { CurrentLength = joined.Length };
    }
}

public sealed class IMFMediaBuffer : ComObject
{
    private GCHandle _locked;

    internal IMFMediaBuffer(byte[] bytes) : base(IntPtr.Zero) => Bytes = bytes;

    internal byte[] Bytes { get; }

    public int CurrentLength { get; set; }

    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength)
    {
        _locked = GCHandle.Alloc(Bytes, GCHandleType.Pinned);
        buffer = _locked.AddrOfPinnedObject();
        maxLength = Bytes.Length;
        currentLength = CurrentLength;
    }

    public void Unlock()
    {
        if (_locked.IsAllocated)
        {
            _locked.Free();
        }
    }
}

/// <summary>A buffer on a Direct3D surface: memory buffers here never are one.</summary>
public sealed class IMFDXGIBuffer(IntPtr nativePtr) : ComObject(nativePtr)
{
    private const int NoInterface = unchecked((int) 0x80004002);

    public uint SubresourceIndex => throw new COMException("Not a DXGI buffer", NoInterface);

    public IntPtr GetResource(Guid riid) => throw new COMException("Not a DXGI buffer", NoInterface);
}

public sealed class IMFDXGIDeviceManager(IntPtr nativePtr) : ComObject(nativePtr)
{
    public Result ResetDevice(ComObject direct3DDevice) => Result.Ok;
}

public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
}

public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
}

public enum ProcessOutputFlags
{
    None = 0
}

public enum TMessageType
{
    MFT_MESSAGE_COMMAND_FLUSH = 0,
    MFT_MESSAGE_COMMAND_DRAIN = 1,
    MFT_MESSAGE_SET_D3D_MANAGER = 2,
    MFT_MESSAGE_NOTIFY_BEGIN_STREAMING = 0x10000000,
    MFT_MESSAGE_NOTIFY_END_STREAMING = 0x10000001,
    MFT_MESSAGE_NOTIFY_END_OF_STREAM = 0x10000002,
    MFT_MESSAGE_NOTIFY_START_OF_STREAM = 0x10000003
}
