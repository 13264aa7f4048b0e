/*
 * Seven license states covering licensed, demo and revoked operation.
 */
namespace StageLink.Server.Security;

public enum LicenseMode
{
    Licensed,
    LicensedWarning,
    LicensedBlocked,
    DemoActive,
    DemoSessionLimited,
    DemoExhausted,
    Revoked
}
