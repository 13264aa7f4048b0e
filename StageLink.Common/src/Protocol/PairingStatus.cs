/*
 * Approved is 0, so a default-initialized PairingStatus reads as Approved.
 */
namespace StageLink.Common.Protocol;

public enum PairingStatus : byte
{
    Approved = 0,
    NeedsCode = 1,
    InvalidCode = 2,
    Denied = 3,
}
