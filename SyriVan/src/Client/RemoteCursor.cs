/*
 * Reports which standard system cursor is showing on this machine as an integer id, and maps such
 * an id back to a WinForms cursor. Read compares the current cursor handle against the shared
 * cursor loaded for each id in the list and returns the first match, so a hidden or unrecognized
 * cursor comes back as 32512. Resolve turns 32512, like any id it does not list, into the default
 * cursor.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SyriVan.Client;

internal static class RemoteCursor
{
    private static readonly int[] kinds = { 32512, 32513, 32514, 32515, 32516, 32642, 32643, 32644, 32645, 32646, 32648, 32649, 32650, 32651 };

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo { public int Size, Flags; public IntPtr Handle; public int X, Y; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorInfo(ref CursorInfo info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadCursor(IntPtr instance, IntPtr name);

    public static int Read()
    {
        var info = new CursorInfo
        {
            Size = Marshal.SizeOf<CursorInfo>()
        };
        // Size must be filled in before the call; a failed call or a clear low flag bit falls back
        // to 32512.
        if (!GetCursorInfo(ref info) || (info.Flags & 0x00000001) == 0) return 32512;
        foreach (int kind in kinds)
            if (info.Handle == LoadCursor(IntPtr.Zero, new IntPtr(kind))) return kind;
        return 32512;
    }

    public static Cursor Resolve(int kind) => kind switch
    {
        32513 => Cursors.IBeam,
        32514 => Cursors.WaitCursor,
        32515 => Cursors.Cross,
        32516 => Cursors.UpArrow,
        32642 => Cursors.SizeNWSE,
        32643 => Cursors.SizeNESW,
        32644 => Cursors.SizeWE,
        32645 => Cursors.SizeNS,
        32646 => Cursors.SizeAll,
        32648 => Cursors.No,
        32649 => Cursors.Hand,
        32650 => Cursors.AppStarting,
        32651 => Cursors.Help,
        _ => Cursors.Default,
    };
}
