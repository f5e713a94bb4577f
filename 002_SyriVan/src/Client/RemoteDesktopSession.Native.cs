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
