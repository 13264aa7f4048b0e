// Stand-in for Vortice.Direct3D, the enums shared by the Direct3D versions (d3dcommon.h), with the
// values of the Windows headers, for the members the code names.
namespace Vortice.Direct3D;

public enum DriverType
{
    Hardware = 1
}

public enum FeatureLevel
{
    Level_11_0 = 0xB000
}

public enum PrimitiveTopology
{
    TriangleList = 4
}

public enum ShaderResourceViewDimension
{
    Texture2DArray = 5
}
