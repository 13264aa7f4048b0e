/*
 * Mouse buttons as byte values: left 0, right 1, middle 2.
 */
namespace StageLink.Common.Protocol;

public enum MouseButtonKind : byte
{
    Left = 0,
    Right = 1,
    Middle = 2
}
