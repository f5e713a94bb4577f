using System.Runtime.InteropServices;

namespace SyriVan.Client;

/// <summary>
/// Turns key messages into input packets: "key" with the virtual key, or, in local layout mode,
/// "text" with the characters this PC's layout makes of the key.
/// </summary>
internal sealed class LocalKeyboard
{
    // Keys whose down went out, and whether it went as text (then its up sends nothing).
    private readonly Dictionary<int, bool> held = new();

    [DllImport("user32.dll")] private static extern bool GetKeyboardState(byte[] state);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int ToUnicode(uint key, uint scan, byte[] state, [Out] char[] buffer, int size, uint flags);

    public void Send(ref Message message, bool unicode, Action<string, int, bool> send, byte[]? state = null)
    {
        var down = message.Msg is 0x0100 or 0x0104;
        if (!down && message.Msg is not (0x0101 or 0x0105)) return;
        var key = (int)((long)message.WParam & 0xFF);
        if (!down)
        {
            // A key whose down was never sent, or was forgotten by Reset, is not released remotely.
            if (held.TryGetValue(key, out var asText) && held.Remove(key) && !asText) send("key", key, false);
            return;
        }
        var scan = (uint)((long)message.LParam >> 16) & 0xFF;
        string? characters = null;
        // Repeats go the way the first down went, so the up still matches it.
        var text = held.TryGetValue(key, out var first) ? first : unicode && (characters = Characters(key, scan, state)) is not null;
        held[key] = text;
        if (!text) send("key", key, true);
        else foreach (var character in characters ?? Characters(key, scan, state) ?? "") send("text", character, true);
    }

    public void Reset() => held.Clear();

    /// <summary>
    /// What the local layout types for the key: null when it makes no printable character or
    /// Ctrl or Alt alone is held (a shortcut); empty for a dead key, whose character comes with
    /// the next key. Ctrl and Alt together are AltGr and still type.
    /// </summary>
    private static string? Characters(int key, uint scan, byte[]? state)
    {
        if (state is null) { state = new byte[256]; GetKeyboardState(state); }
        bool control = (state[0x11] & 0x80) != 0, alt = (state[0x12] & 0x80) != 0;
        if (control != alt) return null;
        var buffer = new char[8];
        var count = ToUnicode((uint)key, scan, state, buffer, buffer.Length, 0);
        if (count < 0) return "";
        var characters = new string(buffer, 0, Math.Min(count, buffer.Length));
        return characters.Length > 0 && characters.All(c => c >= ' ') ? characters : null;
    }
}
