using System.Text.Json;
using System.Numerics;
using System.Runtime.InteropServices.ComTypes;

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
