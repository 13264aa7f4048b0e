// Stand-in for SharpGen.Runtime, the COM interop base of the Vortice bindings: a result code and
// the base of every interface object. The stand-in objects live in managed memory only, so
// Dispose has nothing to release and the garbage collector frees what they hold.
using System.Runtime.InteropServices;

namespace SharpGen.Runtime;

public readonly struct Result(int code)
{
    internal static readonly Result Ok = new(0);

    public int Code { get; } = code;
    public bool Success => Code >= 0;
    public bool Failure => Code < 0;

    public void CheckError()
    {
        if (Failure)
        {
            throw new COMException($"HRESULT 0x{Code:X8}", Code);
        }
    }
}

public class ComObject(IntPtr nativePointer) : IDisposable
{
    public IntPtr NativePointer { get; } = nativePointer;

    /// <summary>Another interface on the same object: a new wrapper of the same pointer.</summary>
    public T QueryInterface<T>() where T : ComObject => Create<T>(NativePointer);

    internal static T Create<T>(IntPtr nativePointer) where T : ComObject =>
        (T) Activator.CreateInstance(typeof(T), nativePointer);

    public void Dispose()
    {
    }
}
