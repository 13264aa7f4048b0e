/*
 * Byte-valued file pull status: Started is 0 and Error is 1.
 */
namespace StageLink.Common.Protocol;

public enum FilePullStatusKind : byte
{
    Started = 0,
    Error = 1,
}
