/*
 * Starts and stops Media Foundation behind a static flag, so repeated EnsureStarted or Shutdown
 * calls do nothing. The other two classes hold the GUIDs and enumeration flags used to build media
 * types, read decoder attributes and filter MFTEnumEx.
 */
using Vortice.MediaFoundation;
using static Vortice.MediaFoundation.MediaFactory;

namespace StageLink.Client.Decoding;

public static class MediaFoundationRuntime
{
    private static bool _started;

    public static void EnsureStarted()
    {
        if (_started)
        {
            return;
        }
        // CheckError throws on a failed startup, which leaves the flag clear so that a later call
        // tries again.
        MFStartup(false).CheckError();
        _started = true;
    }

    public static void Shutdown()
    {
        if (!_started)
        {
            return;
        }
        MFShutdown();
        _started = false;
    }
}

internal static class MfAttributeGuids
{
    public static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid MFVideoFormat_NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
    public static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid MFT_CATEGORY_VIDEO_DECODER = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
    public static readonly Guid MF_SA_D3D11_AWARE = new("206b4fc8-fcf9-4c51-afe3-9764369e33a0");
}

/// <summary>
/// These bit flags are combined with | and passed to MFTEnumEx to choose hardware or synchronous
/// local decoders.
/// </summary>
internal static class MftEnumFlags
{
    public const uint SyncMft = 0x00000001;
    public const uint Hardware = 0x00000004;
    public const uint LocalMft = 0x00000010;
    public const uint SortAndFilter = 0x00000040;
}
