// Stand-in for Vortice.D3DCompiler (the HLSL compiler, d3dcompiler_47.dll, absent here). Nothing
// runs shaders on this host, so the "bytecode" is only a blob naming the profile, source and entry
// point, which the stand-in device accepts when it creates a shader.
using System.Text;

namespace Vortice.D3DCompiler;

public static class Compiler
{
    public static ReadOnlyMemory<byte> Compile(string shaderSource, string entryPoint, string sourceName, string profile) =>
        Encoding.UTF8.GetBytes($"{profile} {sourceName}:{entryPoint}");
}
