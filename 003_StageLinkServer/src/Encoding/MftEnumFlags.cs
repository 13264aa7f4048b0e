using SharpGen.Runtime;
using StageLink.Common.Protocol;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;
using StageLink.Server.Capture.Interop;
using StageLink.Server.Capture;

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
