using System.Runtime.InteropServices;
using StageLink.Common.Protocol;

namespace StageLink.Server.Input;

/// <summary>
/// Rejoue sur ce poste la souris et le clavier du poste de controle via SendInput. Les
/// positions arrivent normalisees (0..1) sur la zone capturee, c'est-a-dire l'ecran principal,
/// que les coordonnees absolues de SendInput (0..65535) couvrent aussi.
/// </summary>
internal static class InputInjector
{
    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;
    private const uint MouseMove = 0x0001;
    private const uint MouseLeftDown = 0x0002;
    private const uint MouseLeftUp = 0x0004;
    private const uint MouseRightDown = 0x0008;
    private const uint MouseRightUp = 0x0010;
    private const uint MouseMiddleDown = 0x0020;
    private const uint MouseMiddleUp = 0x0040;
    private const uint MouseWheelFlag = 0x0800;
    private const uint MouseAbsolute = 0x8000;
    private const uint KeyUp = 0x0002;
    private const uint KeyUnicode = 0x0004;

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Data;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    public static void MoveTo(float normX, float normY) => SendMouse(MouseMove | MouseAbsolute, normX, normY);

    /// <summary>The pointer moves to the given position with the press or release, in one event.</summary>
    public static void MouseButton(MouseButtonKind button, bool isDown, float normX, float normY)
    {
        var flag = button switch
        {
            MouseButtonKind.Right => isDown ? MouseRightDown : MouseRightUp,
            MouseButtonKind.Middle => isDown ? MouseMiddleDown : MouseMiddleUp,
            _ => isDown ? MouseLeftDown : MouseLeftUp,
        };
        SendMouse(MouseMove | MouseAbsolute | flag, normX, normY);
    }

    /// <summary>One notch is 120, positive away from the user.</summary>
    public static void MouseWheel(int delta)
        => Send(new Input { Type = InputMouse, Data = new InputUnion { Mouse = new MouseInput { Flags = MouseWheelFlag, MouseData = unchecked((uint)delta) } } });

    public static void Key(int virtualKeyCode, bool isDown)
        => Send(KeyEvent((ushort)virtualKeyCode, 0, isDown ? 0 : KeyUp));

    /// <summary>Each UTF-16 unit is typed as a Unicode press and release, whatever the keyboard layout.</summary>
    public static void Text(string text)
    {
        foreach (var c in text)
        {
            Send(KeyEvent(0, c, KeyUnicode), KeyEvent(0, c, KeyUnicode | KeyUp));
        }
    }

    private static Input KeyEvent(ushort virtualKey, ushort scan, uint flags)
        => new() { Type = InputKeyboard, Data = new InputUnion { Keyboard = new KeyboardInput { VirtualKey = virtualKey, Scan = scan, Flags = flags } } };

    private static void SendMouse(uint flags, float normX, float normY)
        => Send(new Input
        {
            Type = InputMouse,
            Data = new InputUnion { Mouse = new MouseInput { Dx = ToAbsolute(normX), Dy = ToAbsolute(normY), Flags = flags } },
        });

    private static int ToAbsolute(float norm) => (int)Math.Round(Math.Clamp(norm, 0f, 1f) * 65535);

    private static void Send(params Input[] inputs) => SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
}
