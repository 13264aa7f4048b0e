/*
 * Sets a codec property on a Media Foundation transform through ICodecAPI, reaching QueryInterface
 * and SetValue by reading function pointers straight from the COM vtables. TrySetValue obtains the
 * interface, marshals the value into a native VARIANT, calls SetValue and releases what it
 * acquired. Every failure becomes false, so callers can treat the property as optional.
 */
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace StageLink.Client.Decoding.Interop;

internal static class CodecApiInterop
{
    private static readonly Guid IID_ICodecAPI = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");

    /// <summary>Propriete LowLatency du MFT, a appliquer avant MFT_MESSAGE_NOTIFY_BEGIN_STREAMING (sinon SetValue echoue avec E_UNEXPECTED).</summary>
    public static readonly Guid CODECAPI_AVLowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int QueryInterfaceDelegate(IntPtr thisPtr, ref Guid iid, out IntPtr result);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetValueDelegate(IntPtr thisPtr, ref Guid api, IntPtr variant);

    /// <summary>
    /// A COM object's first pointer is its vtable, and entry slotIndex sits that many pointer
    /// widths further: slot 9 on x64 is 72 bytes in.
    /// </summary>
    private static T GetVtableMethod<T>(IntPtr comObject, int slotIndex) where T : Delegate
    {
        IntPtr vtable = Marshal.ReadIntPtr(comObject);
        IntPtr methodPtr = Marshal.ReadIntPtr(vtable, slotIndex * IntPtr.Size);
        return Marshal.GetDelegateForFunctionPointer<T>(methodPtr);
    }

    public static bool TrySetUInt32Property(IMFTransform transform, Guid property, uint value) => TrySetValue(transform, property, value);

    private static bool TrySetValue(IMFTransform transform, Guid property, object boxedValue)
    {
        IntPtr iCodecApi;
        try
        {
            // Slot 0 of any COM vtable is QueryInterface; a negative HRESULT or a null pointer
            // means there is no ICodecAPI.
            var qi = GetVtableMethod<QueryInterfaceDelegate>(transform.NativePointer, 0);
            var guid = IID_ICodecAPI;
            int hr = qi(transform.NativePointer, ref guid, out iCodecApi);
            if (hr < 0 || iCodecApi == IntPtr.Zero)
            {
                return false;
            }
        }
        catch
        {
            return false;
        }

        IntPtr variantPtr = IntPtr.Zero;
        try
        {
            // 24 bytes is the size of a VARIANT on x64 (16 on x86); the variant is freed but never
            // cleared, which is enough for a numeric value.
            variantPtr = Marshal.AllocHGlobal(24);
            Marshal.GetNativeVariantForObject(boxedValue, variantPtr);

            // The code uses slot 9 of the ICodecAPI vtable as SetValue.
            var setValue = GetVtableMethod<SetValueDelegate>(iCodecApi, 9);
            var guid = property;
            int hr = setValue(iCodecApi, ref guid, variantPtr);
            return hr >= 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (variantPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(variantPtr);
            }
            // Releases the reference QueryInterface added; earlier failures return before this
            // try, so the interface is always held here.
            Marshal.Release(iCodecApi);
        }
    }
}
