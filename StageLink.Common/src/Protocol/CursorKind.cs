/*
 * Cursor shapes as explicit byte values, from 0 (Arrow) through 12 (Help).
 */
namespace StageLink.Common.Protocol;

public enum CursorKind : byte
{
    Arrow = 0,
    IBeam = 1,
    Wait = 2,
    Cross = 3,
    SizeNwse = 4,
    SizeNesw = 5,
    SizeWe = 6,
    SizeNs = 7,
    SizeAll = 8,
    Hand = 9,
    No = 10,
    AppStarting = 11,
    Help = 12
}
