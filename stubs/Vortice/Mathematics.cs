// Stand-in for Vortice.Mathematics: the colour and viewport values the Direct3D 11 calls take.
namespace Vortice.Mathematics;

public readonly struct Color4(float r, float g, float b, float a)
{
    public float R { get; } = r;
    public float G { get; } = g;
    public float B { get; } = b;
    public float A { get; } = a;
}

public readonly struct Viewport(float x, float y, float width, float height)
{
    public float X { get; } = x;
    public float Y { get; } = y;
    public float Width { get; } = width;
    public float Height { get; } = height;
}
