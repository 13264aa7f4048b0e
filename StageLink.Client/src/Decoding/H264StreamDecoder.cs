/*
 * Decodes an H.264 stream frame by frame with a Media Foundation transform. TryCreate enumerates
 * decoders, preferring hardware with an optional D3D11 device manager and falling back to
 * synchronous software ones, and starts streaming on the first that accepts H.264 input and NV12
 * output. Each DecodeFrame call wraps the bytes in a timestamped sample, submits it through
 * TryProcessInput, then drains output through TryDrainOnce, which renegotiates the output type
 * when the stream changes. A frame comes back as a D3D11 texture when the decoder is D3D11-aware,
 * otherwise as a 32-bit bitmap converted on the CPU. LastError and the timing properties describe
 * the latest call.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;
using StageLink.Client.Decoding.Interop;
using static Vortice.MediaFoundation.MediaFactory;

namespace StageLink.Client.Decoding;

public sealed class H264StreamDecoder : IDisposable
{
    private readonly IMFActivate _activate;
    private readonly IMFTransform _transform;
    private readonly int _width;
    private readonly int _height;
    /// <summary>
    /// Row pitch of the luma plane in the NV12 output. It starts as the width rounded up to 16 and
    /// is replaced by the stride that a renegotiated output type reports.
    /// </summary>
    private int _lumaStride;
    /// <summary>
    /// Counts submitted frames so that each input sample's timestamp can be derived from it.
    /// </summary>
    private long _sampleIndex;
    private readonly bool _isD3D11Aware;

    /// <summary>
    /// These HRESULTs are matched against exceptions and ProcessOutput results: stream-change and
    /// need-more-input steer the drain loop, and not-accepting triggers the input retry.
    /// </summary>
    private const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);
    private const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    private const int MF_E_NOTACCEPTING = unchecked((int)0xC00D36B5);

    public bool IsHardware { get; }
    public bool IsD3D11Aware => _isD3D11Aware;
    public bool LowLatencyModeApplied { get; }
    public string DecoderName { get; }

    private H264StreamDecoder(IMFActivate activate, IMFTransform transform, int width, int height, bool isHardware, bool isD3D11Aware, bool lowLatencyModeApplied, string decoderName)
    {
        _activate = activate;
        _transform = transform;
        _width = width;
        _height = height;
        // Rounds up to a multiple of 16: width 1918 gives (1933 / 16) * 16 = 1920, while 1920
        // stays 1920.
        _lumaStride = (width + 15) / 16 * 16;
        IsHardware = isHardware;
        _isD3D11Aware = isD3D11Aware;
        LowLatencyModeApplied = lowLatencyModeApplied;
        DecoderName = decoderName;
    }

    /// <summary>
    /// Returns null only when neither enumeration yields a decoder that accepts the types and
    /// starts streaming.
    /// </summary>
    public static H264StreamDecoder? TryCreate(int width, int height, IMFDXGIDeviceManager? deviceManager)
    {
        // Etape 1 : chercher un decodeur materiel capable de gérer le D3D.
        var hardwareDecoder = TryCreateForFlags(width, height, MftEnumFlags.Hardware | MftEnumFlags.SortAndFilter, isHardware: true, deviceManager);
        if (hardwareDecoder != null) return hardwareDecoder;

        // Etape 2 : repli sur un decodeur logiciel, sans aucun manager D3D.
        return TryCreateForFlags(width, height, MftEnumFlags.SyncMft | MftEnumFlags.LocalMft | MftEnumFlags.SortAndFilter, isHardware: false, null);
    }

    private static H264StreamDecoder? TryCreateForFlags(int width, int height, uint flags, bool isHardware, IMFDXGIDeviceManager? deviceManager)
    {
        // Restricts enumeration to decoders whose input is H.264 video.
        var registerInfo = new RegisterTypeInfo { GuidMajorType = MfAttributeGuids.MFMediaType_Video, GuidSubtype = MfAttributeGuids.MFVideoFormat_H264 };
        IMFActivate[] activators;

        try
        {
            // The native array of count activator pointers belongs to the caller, so each pointer
            // is wrapped and the array is freed. Any failure here makes this flag set yield no
            // decoder.
            MFTEnumEx(MfAttributeGuids.MFT_CATEGORY_VIDEO_DECODER, flags, registerInfo, null, out var pArrayPtr, out var count);
            int size = (int)count;
            activators = new IMFActivate[size];
            for (int i = 0; i < size; i++)
            {
                activators[i] = new IMFActivate(Marshal.ReadIntPtr(pArrayPtr, i * IntPtr.Size));
            }
            Marshal.FreeCoTaskMem(pArrayPtr);
        }
        catch
        {
            return null;
        }

        // Candidates are tried in enumeration order, and the first whose whole setup succeeds
        // wins.
        foreach (var activate in activators)
        {
            IMFTransform? transform = null;
            try
            {
                transform = activate.ActivateObject<IMFTransform>();
                // A rejected input or output type surfaces as an exception, which sends control to
                // the catch and on to the next candidate.
                ConfigureTypes(transform, width, height);

                // LowLatencyMode doit etre applique avant MFT_MESSAGE_NOTIFY_BEGIN_STREAMING
                // (apres, l'API retourne E_UNEXPECTED).
                bool llApplied = CodecApiInterop.TrySetUInt32Property(transform, CodecApiInterop.CODECAPI_AVLowLatencyMode, 1);

                // A false result, from a missing manager or an unaware decoder, selects the CPU
                // conversion path in TryDrainOnce.
                bool d3dAware = deviceManager != null && TryAttachD3DManager(transform, deviceManager);

                // Streaming starts only after the types, low-latency mode and D3D manager are set.
                transform.ProcessMessage(TMessageType.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, UIntPtr.Zero);
                transform.ProcessMessage(TMessageType.MFT_MESSAGE_NOTIFY_START_OF_STREAM, UIntPtr.Zero);

                // Falls back to a placeholder label when the activator has no usable name.
                string name = string.IsNullOrWhiteSpace(activate.FriendlyName) ? "(sans nom)" : activate.FriendlyName;
                var chosen = new H264StreamDecoder(activate, transform, width, height, isHardware, d3dAware, llApplied, name);

                // Liberer les activateurs que l'on n'a pas retenus.
                for (int j = 0; j < activators.Length; j++)
                {
                    // The kept activator stays alive because the decoder shuts it down in Dispose.
                    if (j == Array.IndexOf(activators, activate)) continue;
                    try { activators[j].ShutdownObject(); } catch { }
                    activators[j].Dispose();
                }

                return chosen;
            }
            catch
            {
                // A decoder that failed setup is released and shut down before the next candidate
                // is tried.
                transform?.Dispose();
                try { activate.ShutdownObject(); } catch { }
                activate.Dispose();
                continue;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns true only if the decoder reports a nonzero D3D11-aware attribute and accepts the
    /// manager. Any exception, while reading the attribute or sending the message, gives false.
    /// </summary>
    private static bool TryAttachD3DManager(IMFTransform transform, IMFDXGIDeviceManager deviceManager)
    {
        try
        {
            using (var attributes = transform.Attributes)
            {
                if (attributes.GetUInt32(MfAttributeGuids.MF_SA_D3D11_AWARE) == 0)
                {
                    return false;
                }
            }

            // The manager's native pointer travels as the message parameter.
            ulong managerPtr = (ulong)deviceManager.NativePointer.ToInt64();
            transform.ProcessMessage(TMessageType.MFT_MESSAGE_SET_D3D_MANAGER, (nuint)managerPtr);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void ConfigureTypes(IMFTransform transform, int width, int height)
    {
        using (var inputType = MFCreateMediaType())
        {
            inputType.Set(MfAttributeGuids.MF_MT_MAJOR_TYPE, MfAttributeGuids.MFMediaType_Video);
            inputType.Set(MfAttributeGuids.MF_MT_SUBTYPE, MfAttributeGuids.MFVideoFormat_H264);
            // Pack puts the width in the upper 32 bits and the height in the lower, so 1920x1080
            // becomes (1920 << 32) | 1080.
            inputType.Set(MfAttributeGuids.MF_MT_FRAME_SIZE, Pack((uint)width, (uint)height));
            transform.SetInputType(0, inputType, 0);
        }

        using (var outputType = MFCreateMediaType())
        {
            outputType.Set(MfAttributeGuids.MF_MT_MAJOR_TYPE, MfAttributeGuids.MFMediaType_Video);
            outputType.Set(MfAttributeGuids.MF_MT_SUBTYPE, MfAttributeGuids.MFVideoFormat_NV12);
            outputType.Set(MfAttributeGuids.MF_MT_FRAME_SIZE, Pack((uint)width, (uint)height));
            transform.SetOutputType(0, outputType, 0);
        }
    }

    /// <summary>Message d'echec du dernier decodage, ou null si tout s'est bien passe.</summary>
    public string? LastError { get; private set; }
    /// <summary>Temps pris par le decodage materiel seul (ProcessInput+ProcessOutput), en millisecondes.</summary>
    public double LastMfMs { get; private set; }
    /// <summary>Temps pris par la conversion NV12 -> BGRA, en millisecondes (0 si pas de conversion CPU).</summary>
    public double LastConvertMs { get; private set; }

    /// <summary>Vide la totalite du pipeline de sortie pour cette trame.</summary>
    /// <remarks>
    /// Un MFT peut garder plusieurs trames en interne (pipeline interne) : il faut
    /// repeter ProcessOutput tant qu'il reclame de nouveaux echantillons, car on ne
    /// peut pas savoir a l'avance combien de trames on doit "vider".
    /// Une image par trame video, jamais plusieurs cumules.
    /// </remarks>
    public DecodedFrame? DecodeFrame(byte[] encoded)
    {
        // One stopwatch spans the whole call, and the conversion time measured inside TryDrainOnce
        // is subtracted at the end.
        var sw = Stopwatch.StartNew();
        LastConvertMs = 0;

        // The bytes are copied into a Media Foundation buffer, whose current length must be set
        // for the decoder to see the data.
        using (var inputBuffer = MFCreateMemoryBuffer(encoded.Length))
        {
            inputBuffer.Lock(out var pMem, out _, out _);
            Marshal.Copy(encoded, 0, pMem, encoded.Length);
            inputBuffer.CurrentLength = encoded.Length;
            inputBuffer.Unlock();

            var sample = MFCreateSample();
            try
            {
                sample.AddBuffer(inputBuffer);
                // Timestamps are in 100-nanosecond units spaced 333,333 apart, about 33.3 ms: the
                // frame with index 3 gets 999,999.
                sample.SampleTime = _sampleIndex * 333_333L;
                _sampleIndex++;

                // On rejection LastError already holds the reason, and the time spent so far is
                // still recorded.
                if (!TryProcessInput(sample))
                {
                    LastMfMs = sw.Elapsed.TotalMilliseconds;
                    return null;
                }

                DecodedFrame? finalFrame = null;
                // Drains until the decoder needs input or fails. If it yields two frames, the
                // first is disposed and only the newest is returned. A null result with a null
                // LastError means no frame was ready yet.
                while (true)
                {
                    var (frame, status) = TryDrainOnce();
                    if (status != DrainStatus.GotFrame)
                    {
                        break;
                    }
                    finalFrame?.Dispose();
                    finalFrame = frame;
                }

                // For example, 12 ms in total with 3 ms of conversion records 9 ms here.
                LastMfMs = sw.Elapsed.TotalMilliseconds - LastConvertMs;
                return finalFrame;
            }
            finally
            {
                sample?.Dispose();
            }
        }
    }

    /// <summary>Soumet une trame a l'entree du decodeur, en gerant les backlogs a la volee.</summary>
    /// <remarks>
    /// ProcessInput peut refuser une trame avec MF_E_NOTACCEPTING si le decodeur
    /// n'a pas encore fini de vider sa sortie (son pipeline interne est plein).
    /// On draine donc d'abord, puis on retente.
    /// </remarks>
    private bool TryProcessInput(IMFSample sample)
    {
        // At most two attempts are made. Only the first may answer MF_E_NOTACCEPTING by draining
        // and retrying; on the second, any exception, that code included, goes through the general
        // catch.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                _transform.ProcessInput(0, sample, 0);
                LastError = null;
                return true;
            }
            catch (Exception ex) when (ex.HResult == MF_E_NOTACCEPTING && attempt == 0)
            {
                // Pending output is drained and disposed, so frames the decoder was still holding
                // are dropped, not returned.
                DrainStatus drained;
                do
                {
                    var (frame, status) = TryDrainOnce();
                    frame?.Dispose();
                    drained = status;
                }
                while (drained == DrainStatus.GotFrame);
                continue;
            }
            catch (Exception ex)
            {
                LastError = "ProcessInput a refuse la trame : " + ex.Message;
                return false;
            }
        }

        LastError = "ProcessInput refuse malgre un vidage complet (MF_E_NOTACCEPTING persistant)";
        return false;
    }

    /// <summary>
    /// GotFrame keeps a drain loop going, NeedMoreInput is the normal end, and Error stops it with
    /// LastError set.
    /// </summary>
    private enum DrainStatus { GotFrame, NeedMoreInput, Error }

    /// <summary>Tente de tirer UNE image decodee, et retourne aussi l'etat de la boucle de vidage.</summary>
    private (DecodedFrame? frame, DrainStatus status) TryDrainOnce()
    {
        // Quelques renegociations de type sont possibles d'une trame a l'autre,
        // mais pas une boucle sans fin.
        for (int negotiationAttempt = 0; negotiationAttempt < 4; negotiationAttempt++)
        {
            // The stream info is reread on each pass because a renegotiation may change the
            // required size.
            var outInfo = _transform.GetOutputStreamInfo(0);
            bool providesSamples = (outInfo.Flags & 0x100) != 0;
            IMFSample? preallocatedOut = null;

            // When the decoder does not supply samples, one is allocated here. Its size is the
            // larger of the reported size and luma stride × height × 2; at 1920x1080 that floor is
            // 4,147,200 bytes, above NV12's 1.5 bytes per pixel.
            if (!providesSamples)
            {
                preallocatedOut = MFCreateSample();
                using var outBuf = MFCreateMemoryBuffer(Math.Max(outInfo.Size, _lumaStride * _height * 2));
                preallocatedOut.AddBuffer(outBuf);
            }

            var dataBuffer = new OutputDataBuffer { StreamID = 0, Sample = preallocatedOut };
            // The result is inspected instead of thrown, so the expected stream-change and
            // need-more-input codes can steer the loop.
            SharpGen.Runtime.Result hr = _transform.ProcessOutput(ProcessOutputFlags.None, 1, ref dataBuffer, out _);

            if (hr.Failure)
            {
                dataBuffer.Sample?.Dispose();
                // The output type must be picked again before any output arrives; the pass then
                // repeats, up to four passes in total.
                if (hr.Code == MF_E_TRANSFORM_STREAM_CHANGE)
                {
                    try { RenegotiateOutputType(); }
                    catch (Exception ex) { LastError = "Renegociation du type de sortie echouee : " + ex.Message; return (null, DrainStatus.Error); }
                    continue;
                }
                if (hr.Code == MF_E_TRANSFORM_NEED_MORE_INPUT)
                {
                    LastError = null;
                    return (null, DrainStatus.NeedMoreInput);
                }
                // Any other failure is reported as its eight-digit hexadecimal HRESULT.
                LastError = $"ProcessOutput hr=0x{hr.Code:X8}";
                return (null, DrainStatus.Error);
            }

            LastError = null;
            var outSample = dataBuffer.Sample!;

            try
            {
                // D3D11-aware decoders use only the texture path; a failed extraction is an error,
                // with no CPU fallback.
                if (_isD3D11Aware)
                {
                    // Chemin zero-copie GPU : la frame NV12 vit deja dans la VRAM.
                    var fromGpu = TryExtractGpuTexture(outSample);
                    if (fromGpu != null) return (fromGpu, DrainStatus.GotFrame);

                    LastError = "Echec extraction texture GPU malgre MF_SA_D3D11_AWARE";
                    return (null, DrainStatus.Error);
                }

                // Chemin de repli CPU : convertit la frame NV12 en BGRA en memoire principale.
                using var contiguous = outSample.ConvertToContiguousBuffer();
                contiguous.Lock(out var pData, out _, out _);

                try
                {
                    var swConvert = Stopwatch.StartNew();
                    var bitmap = new Bitmap(_width, _height, PixelFormat.Format32bppRgb);
                    var rect = new Rectangle(0, 0, _width, _height);
                    var data = bitmap.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                    try
                    {
                        // Rows are read with the decoder's luma stride and written with the
                        // bitmap's own stride, since either may exceed the width.
                        ColorConversion.Nv12ToBgraDirect(pData, _width, _height, _lumaStride, data.Scan0, data.Stride);
                    }
                    finally
                    {
                        bitmap.UnlockBits(data);
                    }
                    // Adds up because one DecodeFrame call may convert several frames before
                    // keeping the last.
                    LastConvertMs += swConvert.Elapsed.TotalMilliseconds;

                    return (new DecodedFrame { Width = _width, Height = _height, CpuBitmap = bitmap }, DrainStatus.GotFrame);
                }
                finally
                {
                    contiguous.Unlock();
                }
            }
            finally
            {
                // The output sample is released on every return, the texture path included.
                outSample?.Dispose();
            }
        }

        // Reached after four stream changes in a row; a message already set is kept.
        LastError ??= "Renegociations repetees sans jamais produire de sortie";
        return (null, DrainStatus.Error);
    }

    /// <summary>
    /// Reads the first output buffer as a DXGI buffer to get its D3D11 texture and subresource
    /// index. Any failure yields null, which the caller reports as an error.
    /// </summary>
    private DecodedFrame? TryExtractGpuTexture(IMFSample sample)
    {
        try
        {
            using var mediaBuffer = sample.GetBufferByIndex(0);
            using var dxgiBuffer = mediaBuffer.QueryInterface<IMFDXGIBuffer>();

            IntPtr texturePtr = dxgiBuffer.GetResource(typeof(ID3D11Texture2D).GUID);
            uint subresourceIndex = dxgiBuffer.SubresourceIndex;

            var texture = new ID3D11Texture2D(texturePtr);
            return new DecodedFrame { Width = _width, Height = _height, GpuTexture = texture, GpuSubresourceIndex = subresourceIndex };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Enumerates the output types by index until the call throws at the end of the list. The first
    /// NV12 type is applied at once; without one, the first type listed is applied. For example, a
    /// non-NV12 type at index 0 and NV12 at index 1 keeps index 0 as a fallback, then applies index
    /// 1 and disposes the fallback. An empty list leaves the type unchanged.
    /// </summary>
    private void RenegotiateOutputType()
    {
        IMFMediaType? chosen = null;
        int index = 0;

        while (true)
        {
            IMFMediaType type;
            try { type = _transform.GetOutputAvailableType(0, index); }
            catch { break; }

            var subtype = type.GetGUID(MfAttributeGuids.MF_MT_SUBTYPE);

            if (subtype == MfAttributeGuids.MFVideoFormat_NV12)
            {
                _transform.SetOutputType(0, type, 0);
                // The new type's stride replaces the estimate used for buffer sizing and CPU
                // conversion.
                UpdateStrideFrom(type);
                type.Dispose();
                chosen?.Dispose();
                return;
            }
            
            if (chosen == null)
            {
                chosen = type;
            }
            else
            {
                type.Dispose();
            }

            index++;
        }

        if (chosen != null)
        {
            _transform.SetOutputType(0, chosen, 0);
            UpdateStrideFrom(chosen);
            chosen.Dispose();
        }
    }

    /// <summary>
    /// A missing attribute or a zero stride leaves the current value in place.
    /// </summary>
    private void UpdateStrideFrom(IMFMediaType type)
    {
        try
        {
            uint stride = type.GetUInt32(MfAttributeGuids.MF_MT_DEFAULT_STRIDE);
            if (stride > 0) _lumaStride = (int)stride;
        }
        catch
        {
            // On garde le stride actuel en repli.
        }
    }

    /// <summary>
    /// Ends the stream before releasing the transform, then shuts down the activator kept from
    /// creation. Failures of the notification or the shutdown are ignored.
    /// </summary>
    public void Dispose()
    {
        try { _transform.ProcessMessage(TMessageType.MFT_MESSAGE_NOTIFY_END_OF_STREAM, UIntPtr.Zero); } catch { }
        _transform.Dispose();
        try { _activate.ShutdownObject(); } catch { }
        _activate.Dispose();
    }

    private static ulong Pack(uint high, uint low) => ((ulong)high << 32) | low;
}
