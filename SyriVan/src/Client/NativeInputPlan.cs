namespace SyriVan.Client;
using SyriVan.Shared;

/// <summary>
/// Builds native SendInput-style key and mouse records; the numeric flags are the documented Win32
/// INPUT flag bits (1 extended, 2 key up, 4 unicode, 8 scan code).
/// </summary>
internal static class NativeInputPlan
{
    internal static bool ConsoleClass(string name) =>
        name.Equals("ConsoleWindowClass", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("CASCADIA_HOSTING_WINDOW_CLASS", StringComparison.OrdinalIgnoreCase);

    private static bool Extended(int key) => key is 33 or 34 or 35 or 36 or 37 or 38 or 39
        or 40 or 45 or 46 or 91 or 92 or 111 or 163 or 165;

    internal static NativeKeyStroke Key(int key, uint mapped, bool down)
    {
        // Prefer a scan-code stroke when the layout maps the key, except for E1-prefixed codes and
        // virtual key 0x13, which fall back to the virtual-key path.
        if ((mapped & 0xff) != 0 && ((mapped >> 8) & 0xff) != 0xe1 && key != 0x13)
            return new(0, (ushort)(mapped & 0xff),
                (down ? 0u : 2u) | (((mapped >> 8) & 0xff) == 0xe0 ? 1u : 0u) | 8u);
        // Without a usable scan code, send the virtual key and mark navigation keys and right-side
        // modifiers as extended so they are not read as keypad keys.
        return new((ushort)key, 0, (down ? 0u : 2u) | (Extended(key) ? 1u : 0u));
    }

    /// <summary>
    /// Returns a copy with the key-up bit set; the struct is copied, so the down stroke stays
    /// unchanged.
    /// </summary>
    internal static NativeKeyStroke Up(NativeKeyStroke stroke)
    {
        stroke.Flags |= 2u;
        return stroke;
    }

    internal static bool Modifier(int key) =>
        key is 0x10 or 0x11 or 0x12 or 0xa0 or 0xa1 or 0xa2 or 0xa3 or 0xa4 or 0xa5;

    internal static List<NativeKeyStroke> Text(
        char value, IEnumerable<KeyValuePair<int, NativeKeyStroke>> held,
        bool console, short characterKey, bool capsLock, Func<int, uint> scans,
        bool deadKey = false)
    {
        // Modifiers the user is physically holding are released first and pressed again at the
        // end, so a held Ctrl or Alt cannot turn typed text into a shortcut.
        NativeKeyStroke[] releases = held.Where(x => Modifier(x.Key)).Select(x => x.Value).ToArray();
        List<NativeKeyStroke> strokes = releases.Select(Up).ToList();
        int key = characterKey & 0xff;
        int shiftState = (characterKey >> 8) & 0xff;
        // Consoles only get a real key press when the character has a layout key needing only
        // Shift, Ctrl or Alt; any other shift bits, dead keys or unmapped keys use unicode input.
        if (console && !deadKey && characterKey != -1 && key is > 0 and < 0xff &&
            (shiftState & ~7) == 0 && scans(key) != 0)
        {
            // Caps Lock inverts Shift for letters, so Shift is toggled to produce the same case.
            if (capsLock && char.IsLetter(value)) shiftState ^= 1;
            List<int> modifiers = [];
            if ((shiftState & 1) != 0) modifiers.Add(0xa0);
            if ((shiftState & 2) != 0) modifiers.Add(0xa2);
            if ((shiftState & 4) != 0) modifiers.Add(0xa5);
            foreach (int modifier in modifiers) strokes.Add(Key(modifier, scans(modifier), true));
            NativeKeyStroke stroke = Key(key, scans(key), true);
            strokes.Add(stroke); strokes.Add(Up(stroke));
            // Modifiers are released in reverse press order.
            foreach (int modifier in modifiers.AsEnumerable().Reverse())
                strokes.Add(Key(modifier, scans(modifier), false));
        }
        else
        {
            // Unicode down (4) then unicode up (4|2) for the character itself.
            strokes.Add(new(0, value, 4)); strokes.Add(new(0, value, 6));
        }
        strokes.AddRange(releases);
        return strokes;
    }

    internal static NativeMouseStroke Mouse(Rectangle bounds, Rectangle virtualDesktop, int x, int y, string kind, bool down, int delta)
    {
        if (bounds.Width < 1 || bounds.Height < 1 || virtualDesktop.Width < 1 ||
            virtualDesktop.Height < 1)
            throw new IOException("Windows no informó un tamaño válido de escritorio.");
        // Maps 0..10000 onto the monitor's pixels; for example x 5000 on a 1920-wide monitor at
        // Left 0 gives 959.
        long absoluteX = bounds.Left + (long)Math.Max(0, Math.Min(10000, x)) * (bounds.Width - 1) / 10000;
        long absoluteY = bounds.Top + (long)Math.Max(0, Math.Min(10000, y)) * (bounds.Height - 1) / 10000;
        // Converts to 0..65535 across the virtual desktop using the pixel centre; for example
        // pixel 959 of 1920 gives (1919*65536)/3840 = 32751.
        int dx = (int)Math.Max(0, Math.Min(65535, ((absoluteX - virtualDesktop.Left) * 2 + 1) * 65536 / (2 * virtualDesktop.Width)));
        int dy = (int)Math.Max(0, Math.Min(65535, ((absoluteY - virtualDesktop.Top) * 2 + 1) * 65536 / (2 * virtualDesktop.Height)));
        uint button = kind switch
        {
            "left" => down ? 2u : 4u,
            "right" => down ? 8u : 16u,
            "middle" => down ? 32u : 64u,
            "wheel" => 2048u,
            _ => 0u
        };
        // 0xC001 is move, virtual desk and absolute; mouseData carries the wheel delta only for
        // wheel events.
        return new(dx, dy, 0xC001 | button, kind == "wheel" ? (uint)delta : 0);
    }
}
