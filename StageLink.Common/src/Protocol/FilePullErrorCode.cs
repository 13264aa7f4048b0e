/*
 * Byte-valued file pull error codes; zero and 6 through 8 are unassigned.
 */
namespace StageLink.Common.Protocol;

public enum FilePullErrorCode : byte
{
    RootNotConfigured = 1,
    InvalidOrExpiredToken = 2,
    SafPermissionDenied = 3,
    NoFiles = 4,
    TooManyFiles = 5,
    Other = 9,
}
