using System.Text.Json;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace SyriVan.Client;

/// <summary>
/// Outcome of applying one remote input event to the local desktop.
/// </summary>
enum DesktopInputResult
{
    Applied,
    Unavailable,
    Rejected,
    Failed
}

enum ShortcutRoute
{
    Pass,
    Forward,
    Suppress
}

/// <summary>
/// One keyboard record for SendInput: virtual key, scan code and the INPUT flag bits.
/// </summary>
struct NativeKeyStroke(ushort key, ushort scan, uint flags)
{
    public ushort Key = key;
    public ushort Scan = scan;
    public uint Flags = flags;
}

/// <summary>
/// One absolute mouse record for SendInput: position in 0..65535, flag bits and wheel data.
/// </summary>
readonly record struct NativeMouseStroke(int Dx, int Dy, uint Flags, uint Data);

internal sealed partial class RemoteDesktopSession
{
    // The Win32 INPUT record: type 0 mouse, 1 keyboard (40 bytes on x64, 28 on x86).
    struct Input { public uint Type; public InputData Data; }
    [StructLayout(LayoutKind.Explicit)]
    struct InputData { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }
    struct MouseInput { public int Dx, Dy; public uint Data, Flags, Time; public nuint Extra; }
    struct KeyboardInput { public ushort Key, Scan; public uint Flags, Time; public nuint Extra; }
    [DllImport("user32.dll", SetLastError = true)] static extern uint SendInput(uint count, Input[] inputs, int size);
    [DllImport("user32.dll", EntryPoint = "MapVirtualKeyW")] static extern uint MapVirtualKey(uint code, uint type);
    [DllImport("user32.dll", EntryPoint = "VkKeyScanW", CharSet = CharSet.Unicode)] static extern short VkKeyScan(char value);
    [DllImport("user32.dll")] static extern short GetKeyState(int key);
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)] static extern int GetClassName(nint window, StringBuilder name, int size);
}
