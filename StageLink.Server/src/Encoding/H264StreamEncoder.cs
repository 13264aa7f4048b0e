using SharpGen.Runtime;
using StageLink.Common.Protocol;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;
using StageLink.Server.Capture.Interop;
using StageLink.Server.Capture;
using System.Diagnostics;
using System.Runtime.InteropServices;
using StageLink.Client.Decoding.Interop;
using MfAttributeGuids = StageLink.Client.Decoding.MfAttributeGuids;
using static Vortice.MediaFoundation.MediaFactory;

namespace StageLink.Server.Encoding;

internal static class MftEnumFlags
{
    public const uint SyncMft = 0x00000001;
    public const uint AsyncMft = 0x00000002;
    public const uint Hardware = 0x00000004;
    public const uint LocalMft = 0x00000010;
    public const uint TranscodeOnly = 0x00000020;
    public const uint SortAndFilter = 0x00000040;
    /// <summary>
    /// Union of the bits 0x01 through 0x20; SortAndFilter (0x40) is not included.
    /// </summary>
    public const uint All = 0x0000003F;
}

/// <summary>
/// One Media Foundation H.264 encoder MFT fed with NV12 converted on the CPU from the captured
/// BGRA frames: the mirror of the Control's H264StreamDecoder. Only synchronous transforms are
/// driven (ProcessInput, then ProcessOutput until it asks for more input).
/// </summary>
public sealed class H264StreamEncoder : IFrameEncoder
{
    private static readonly Guid MftCategoryVideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    private static readonly Guid MfMtAvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    private static readonly Guid MfMtFrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid MfMtInterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid MfTransformAsync = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    private const uint InterlaceProgressive = 2;
    private const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);

    private readonly IMFActivate _activate;
    private readonly IMFTransform _transform;
    private readonly int _width;
    private readonly int _height;
    private readonly long _frameDuration;
    private long _sampleIndex;

    public bool IsHardware { get; }
    public bool LowLatencyModeApplied { get; }
    public string EncoderName { get; }
    public MessageType OutputType => MessageType.VideoFrameH264;
    /// <summary>Time of the BGRA to NV12 conversion of the last frame, in milliseconds.</summary>
    public double LastConvertMs { get; private set; }
    /// <summary>Time spent in the transform itself for the last frame, in milliseconds.</summary>
    public double LastMfMs { get; private set; }

    private H264StreamEncoder(IMFActivate activate, IMFTransform transform, int width, int height, int fps, bool isHardware, bool lowLatency, string name)
    {
        _activate = activate;
        _transform = transform;
        _width = width;
        _height = height;
        _frameDuration = 10_000_000L / Math.Max(1, fps);
        IsHardware = isHardware;
        LowLatencyModeApplied = lowLatency;
        EncoderName = name;
    }

    /// <summary>
    /// Tries the hardware encoders first and then the software ones; null when none accepts this
    /// size and rate (NV12 needs an even width and height).
    /// </summary>
    public static H264StreamEncoder? TryCreate(int width, int height, int fps, int bitrate)
    {
        if (width % 2 != 0 || height % 2 != 0) return null;
        return TryCreateForFlags(width, height, fps, bitrate, MftEnumFlags.Hardware | MftEnumFlags.SortAndFilter, isHardware: true)
            ?? TryCreateForFlags(width, height, fps, bitrate, MftEnumFlags.SyncMft | MftEnumFlags.LocalMft | MftEnumFlags.SortAndFilter, isHardware: false);
    }

    private static H264StreamEncoder? TryCreateForFlags(int width, int height, int fps, int bitrate, uint flags, bool isHardware)
    {
        var outputInfo = new RegisterTypeInfo { GuidMajorType = MfAttributeGuids.MFMediaType_Video, GuidSubtype = MfAttributeGuids.MFVideoFormat_H264 };
        IMFActivate[] activators;
        try
        {
            MFTEnumEx(MftCategoryVideoEncoder, flags, null, outputInfo, out var pArray, out var count);
            activators = new IMFActivate[(int)count];
            for (int i = 0; i < activators.Length; i++)
            {
                activators[i] = new IMFActivate(Marshal.ReadIntPtr(pArray, i * IntPtr.Size));
            }
            if (pArray != IntPtr.Zero) Marshal.FreeCoTaskMem(pArray);
        }
        catch
        {
            return null;
        }

        H264StreamEncoder? chosen = null;
        foreach (var activate in activators)
        {
            if (chosen is null)
            {
                try
                {
                    var transform = activate.ActivateObject<IMFTransform>();
                    try
                    {
                        // An asynchronous transform (every hardware encoder so far) needs the
                        // event model, which this class does not drive.
                        using (var attributes = transform.Attributes)
                        {
                            if (attributes.GetUInt32(MfTransformAsync) != 0) throw new NotSupportedException();
                        }
                    }
                    catch (COMException)
                    {
                        // No MF_TRANSFORM_ASYNC attribute: a synchronous transform.
                    }
                    ConfigureTypes(transform, width, height, fps, bitrate);
                    // Like the decoder's, low latency must be set before streaming begins.
                    bool lowLatency = CodecApiInterop.TrySetUInt32Property(transform, CodecApiInterop.CODECAPI_AVLowLatencyMode, 1);
                    transform.ProcessMessage(TMessageType.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, UIntPtr.Zero);
                    transform.ProcessMessage(TMessageType.MFT_MESSAGE_NOTIFY_START_OF_STREAM, UIntPtr.Zero);
                    string name = string.IsNullOrWhiteSpace(activate.FriendlyName) ? "(sans nom)" : activate.FriendlyName;
                    chosen = new H264StreamEncoder(activate, transform, width, height, fps, isHardware, lowLatency, name);
                    continue;
                }
                catch
                {
                    // This encoder refused the setup: the next candidate is tried.
                }
            }
            // Every activator but the chosen one's is shut down and released.
            try { activate.ShutdownObject(); } catch { }
            activate.Dispose();
        }
        return chosen;
    }

    /// <summary>An encoder takes its output type (H.264) before its input type (NV12).</summary>
    private static void ConfigureTypes(IMFTransform transform, int width, int height, int fps, int bitrate)
    {
        using (var outputType = MFCreateMediaType())
        {
            outputType.Set(MfAttributeGuids.MF_MT_MAJOR_TYPE, MfAttributeGuids.MFMediaType_Video);
            outputType.Set(MfAttributeGuids.MF_MT_SUBTYPE, MfAttributeGuids.MFVideoFormat_H264);
            outputType.Set(MfMtAvgBitrate, (uint)bitrate);
            outputType.Set(MfAttributeGuids.MF_MT_FRAME_SIZE, Pack((uint)width, (uint)height));
            outputType.Set(MfMtFrameRate, Pack((uint)fps, 1));
            outputType.Set(MfMtInterlaceMode, InterlaceProgressive);
            transform.SetOutputType(0, outputType, 0);
        }
        using (var inputType = MFCreateMediaType())
        {
            inputType.Set(MfAttributeGuids.MF_MT_MAJOR_TYPE, MfAttributeGuids.MFMediaType_Video);
            inputType.Set(MfAttributeGuids.MF_MT_SUBTYPE, MfAttributeGuids.MFVideoFormat_NV12);
            inputType.Set(MfAttributeGuids.MF_MT_FRAME_SIZE, Pack((uint)width, (uint)height));
            inputType.Set(MfMtFrameRate, Pack((uint)fps, 1));
            inputType.Set(MfMtInterlaceMode, InterlaceProgressive);
            transform.SetInputType(0, inputType, 0);
        }
    }

    /// <summary>The H.264 bytes the encoder gives back for this frame, or null when it holds them for now.</summary>
    public byte[]? EncodeFrame(CapturedFrame frame)
    {
        if (frame.Width != _width || frame.Height != _height) return null;
        var convert = Stopwatch.StartNew();
        using var input = MFCreateMemoryBuffer(_width * _height * 3 / 2);
        input.Lock(out var nv12, out _, out _);
        var pixels = frame.LockBits();
        try
        {
            ColorConversion.BgraToNv12(pixels.Scan0, pixels.Stride, _width, _height, nv12, _width);
        }
        finally
        {
            frame.Bitmap.UnlockBits(pixels);
            input.Unlock();
        }
        input.CurrentLength = _width * _height * 3 / 2;
        LastConvertMs = convert.Elapsed.TotalMilliseconds;

        var mf = Stopwatch.StartNew();
        using var sample = MFCreateSample();
        sample.AddBuffer(input);
        sample.SampleTime = _sampleIndex++ * _frameDuration;
        sample.SampleDuration = _frameDuration;
        try
        {
            _transform.ProcessInput(0, sample, 0);
            using var output = new MemoryStream();
            while (DrainOnce(output)) { }
            return output.Length > 0 ? output.ToArray() : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            LastMfMs = mf.Elapsed.TotalMilliseconds;
        }
    }

    /// <summary>Appends one output sample's bytes; false once the encoder asks for more input.</summary>
    private bool DrainOnce(MemoryStream output)
    {
        var info = _transform.GetOutputStreamInfo(0);
        // Flag 0x100: the encoder supplies its own output samples.
        IMFSample? preallocated = null;
        if ((info.Flags & 0x100) == 0)
        {
            preallocated = MFCreateSample();
            using var buffer = MFCreateMemoryBuffer(Math.Max(info.Size, _width * _height * 3 / 2));
            preallocated.AddBuffer(buffer);
        }
        var data = new OutputDataBuffer { StreamID = 0, Sample = preallocated };
        Result hr = _transform.ProcessOutput(ProcessOutputFlags.None, 1, ref data, out _);
        using var produced = data.Sample;
        if (hr.Failure)
        {
            if (hr.Code == MF_E_TRANSFORM_NEED_MORE_INPUT) return false;
            hr.CheckError();
        }
        using var contiguous = produced!.ConvertToContiguousBuffer();
        contiguous.Lock(out var bytes, out _, out var length);
        try
        {
            var chunk = new byte[length];
            Marshal.Copy(bytes, chunk, 0, length);
            output.Write(chunk, 0, length);
        }
        finally
        {
            contiguous.Unlock();
        }
        return true;
    }

    public void Dispose()
    {
        try { _transform.ProcessMessage(TMessageType.MFT_MESSAGE_NOTIFY_END_OF_STREAM, UIntPtr.Zero); } catch { }
        _transform.Dispose();
        try { _activate.ShutdownObject(); } catch { }
        _activate.Dispose();
    }

    private static ulong Pack(uint high, uint low) => ((ulong)high << 32) | low;
}
