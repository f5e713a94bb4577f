/*
 * Client-side Windows Forms pieces for the remote session. They are a screen encoder that picks
 * the smallest of JPEG and PNG, an on-screen notice while a session runs, a dialog for the access
 * passwords, keyboard shortcut routing over a shared hook hub, tab colour helpers, a transfer
 * progress popup and a recent-computer record. Every SystemShortcutKeyboard shares one
 * reference-counted Hub, and only one of them is its target at a time. Update makes a keyboard the
 * target, Suspend releases it, and the last Dispose stops the hub. Per key, the hub's
 * ShortcutRouting decides whether an event is forwarded, suppressed or passed on.
 */
using SyriVan.Shared;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SyriVan.Client;
/// <summary>
/// Encodes one captured frame, trying lossless formats only when they may pay off, and records in
/// LastCodec which format won.
/// </summary>
sealed class ScreenImageEncoder : IDisposable
{
    /// <summary>
    /// One buffer is reused by every call and reset before each encoding, so results are copied out
    /// with ToArray before the next reset.
    /// </summary>
    readonly MemoryStream memory = new(1024 * 256);
    readonly ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(x => x.FormatID == ImageFormat.Jpeg.Guid);
    /// <summary>
    /// Time of the last lossless trial on a large frame. long.MinValue means no trial has run yet,
    /// so the first large frame is never throttled.
    /// </summary>
    long lastLargeTrial = long.MinValue;
    public string LastCodec { get; private set; } = "JPEG";
    /// <summary>
    /// With refine set, a full 24-bit PNG is returned if it fits in 3 MiB. Otherwise JPEG is always
    /// produced first. Then, if ImageCompressionPolicy approves the pixel region, a 24-bit PNG and
    /// an indexed PNG compete, and the smallest of the three is returned. now must grow steadily,
    /// because it throttles trials on large frames.
    /// </summary>
    public byte[] Encode(Bitmap image, byte[] pixels, int strideWidth, Rectangle region, int quality, long now, bool refine = false)
    {
        memory.SetLength(0); memory.Position = 0;
        if (refine)
        {
            using (var exact = image.Clone(new Rectangle(Point.Empty, image.Size), System.Drawing.Imaging.PixelFormat.Format24bppRgb)) exact.Save(memory, ImageFormat.Png);
            // The cap is 3 × 1024 × 1024 bytes. A larger PNG is dropped and the call falls through
            // to the normal JPEG path.
            if (memory.Length <= 3145728) { LastCodec = "PNG sin pérdida (texto)"; return memory.ToArray(); }
            memory.SetLength(0); memory.Position = 0;
        }
        using var parameters = new EncoderParameters(1);
        // Quality is clamped to 1..100, so for example 0 becomes 1 and 150 becomes 100.
        parameters.Param[0] = new EncoderParameter(Encoder.Quality, Math.Max(1, Math.Min(100, quality)));
        image.Save(memory, jpeg, parameters);
        var best = memory.ToArray(); LastCodec = "JPEG";
        // Large means more than 262,144 pixels. A 512×512 frame is exactly at the limit and counts
        // as small, while 640×480 (307,200) counts as large.
        var large = (long)image.Width * image.Height > 262144;
        // A large frame gets at most one lossless trial per 1000 units of now. For example, a
        // trial at 5000 blocks further trials until now reaches 6000, and until then the JPEG is
        // returned.
        if (large && lastLargeTrial != long.MinValue && now - lastLargeTrial < 1000) return best;
        if (!ImageCompressionPolicy.TryLossless(pixels, strideWidth, region.X, region.Y, region.Width, region.Height)) return best;
        // The throttle clock only advances when the policy actually approved a trial.
        if (large) lastLargeTrial = now;
        memory.SetLength(0); memory.Position = 0;
        using (var exact = image.Clone(new Rectangle(Point.Empty, image.Size), System.Drawing.Imaging.PixelFormat.Format24bppRgb)) exact.Save(memory, ImageFormat.Png);
        // On a tie the PNG wins, because the comparison is <=.
        var selected = memory.Length <= best.Length ? memory.ToArray() : best;
        // Create may return null, in which case only the JPEG and the 24-bit PNG compete.
        using (var indexed = IndexedScreen.Create(pixels, strideWidth, region))
            if (indexed is not null)
            {
                memory.SetLength(0); memory.Position = 0;
                indexed.Save(memory, ImageFormat.Png);
                if (memory.Length < selected.Length) selected = memory.ToArray();
            }
        // best is the JPEG array itself, so a reference check tells whether either PNG replaced
        // it.
        if (!ReferenceEquals(selected, best)) LastCodec = "PNG sin pérdida";
        return selected;
    }
    public void Dispose() => memory.Dispose();
}
/// <summary>
/// Borderless, always-on-top badge that shows which person holds the remote session. It can
/// collapse to a narrow strip.
/// </summary>
sealed class SessionNotice : Form
{
    readonly Label person;
    readonly Button toggle;
    bool collapsed;
    public SessionNotice(string name)
    {
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual; BackColor = Color.FromArgb(22, 77, 135); ForeColor = Color.White;
        person = new Label { Left = 12, Top = 10, Width = 265, Height = 60, Text = "Sesión remota activa\n" + name, AutoEllipsis = true };
        toggle = new Button { Dock = DockStyle.Right, Width = 30, Text = "›", FlatStyle = FlatStyle.Flat };
        // Collapsing hides the label and flips the arrow. It then calls Position again, because
        // the width changes and the right edge must stay anchored.
        toggle.Click += (_, _) => { collapsed = !collapsed; person.Visible = !collapsed; toggle.Text = collapsed ? "‹" : "›"; Position(); };
        Controls.Add(person); Controls.Add(toggle); Position();
    }
    /// <summary>
    /// The notice appears without taking focus from the window the user is working in.
    /// </summary>
    protected override bool ShowWithoutActivation => true;
    void Position()
    {
        // The notice is 320×80 when expanded and 30×80 when collapsed. It sits 8 pixels inside the
        // bottom-right corner of the primary screen's working area.
        Size = new Size(collapsed ? 30 : 320, 80);
        var area = Screen.PrimaryScreen!.WorkingArea;
        Location = new Point(area.Right - Width - 8, area.Bottom - Height - 8);
    }
}
/// <summary>
/// Modal dialog for the permanent and emergency passwords. After OK, a null property means that
/// password is disabled.
/// </summary>
public sealed class SettingsForm : Form
{
    public string? UnattendedPassword { get; private set; }
    public string? EmergencyPassword { get; private set; }
    public SettingsForm(string? existing, string? emergency)
    {
        Text = "Configuración · Claves de acceso"; ClientSize = new Size(510, 550); StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; Font = new Font("Segoe UI", 10);
        var enable = new CheckBox { Text = "Habilitar clave permanente", Left = 20, Top = 20, Width = 470, Checked = existing is not null };
        var key = new TextBox { Left = 20, Top = 60, Width = 470, MaxLength = 64, Text = existing ?? "", UseSystemPasswordChar = true, AccessibleDescription = "Clave permanente (3 a 64 caracteres)" };
        var confirm = new TextBox { Left = 20, Top = 100, Width = 470, MaxLength = 64, Text = existing ?? "", UseSystemPasswordChar = true, AccessibleDescription = "Confirmar clave permanente" };
        var recovery = new CheckBox { Text = "Habilitar clave de emergencia en este equipo", Left = 20, Top = 160, Width = 470, Checked = emergency is not null };
        var recoveryKey = new TextBox { Left = 20, Top = 200, Width = 470, MaxLength = 64, Text = emergency ?? "<emergency-password>", UseSystemPasswordChar = true };
        var recoveryConfirm = new TextBox { Left = 20, Top = 240, Width = 470, MaxLength = 64, Text = emergency ?? "<emergency-password>", UseSystemPasswordChar = true };
        var emergencyHelp = new Label { Text = "La clave de emergencia autoriza control y archivos aunque no se conozca la clave aleatoria o permanente. Puedes cambiarla o deshabilitarla aquí.\nSyriVan debe permanecer abierto.", Left = 20, Top = 290, Width = 470, Height = 95 };
        // The environment variable overrides the shown directory, but a blank value falls back to
        // the startup path as well.
        var launcherDirectory = Environment.GetEnvironmentVariable("SYRIVAN_LAUNCHER_DIRECTORY") ?? Application.StartupPath;
        if (string.IsNullOrWhiteSpace(launcherDirectory)) launcherDirectory = Application.StartupPath;
        var directoryLabel = new Label { Text = "Directorio de la aplicación", Left = 20, Top = 385, Width = 470, Height = 24 };
        var directory = new TextBox { Text = launcherDirectory, Left = 20, Top = 414, Width = 470, Height = 65, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.ControlLightLight, AccessibleName = "Directorio de la aplicación" };
        var ok = new Button { Text = "Guardar", Left = 270, Top = 500, Width = 100 }; var cancel = new Button { Text = "Cancelar", Left = 380, Top = 500, Width = 110, DialogResult = DialogResult.Cancel };
        // Each pair of text boxes is enabled only while its check box is ticked. update runs once
        // before the handlers are attached, so the initial state is right.
        void update() { key.Enabled = confirm.Enabled = enable.Checked; recoveryKey.Enabled = recoveryConfirm.Enabled = recovery.Checked; }
        update();
        enable.CheckedChanged += (_, _) => update(); recovery.CheckedChanged += (_, _) => update();
        ok.Click += (_, _) =>
        {
            // Validation only covers enabled pairs, so a disabled pair with mismatched text does
            // not block saving.
            if (enable.Checked && !Same(key, confirm)) { MessageBox.Show(this, "Confirma la clave permanente (3 a 64 caracteres)."); return; }
            if (recovery.Checked && !Same(recoveryKey, recoveryConfirm)) { MessageBox.Show(this, "Confirma la clave de emergencia (3 a 64 caracteres)."); return; }
            UnattendedPassword = enable.Checked ? key.Text : null;
            EmergencyPassword = recovery.Checked ? recoveryKey.Text : null;
            // The OK button has no DialogResult of its own, so the result is set here and only
            // after both checks pass. Cancel closes through its preset DialogResult.
            DialogResult = DialogResult.OK; Close();
        };
        Controls.AddRange([enable, key, confirm, recovery, recoveryKey, recoveryConfirm, emergencyHelp, directoryLabel, directory, ok, cancel]); AcceptButton = ok; CancelButton = cancel;
    }
    /// <summary>
    /// Accepts text of 3 to 64 characters that is not all whitespace and exactly matches the
    /// confirmation. For example, "ab" or "   " fails.
    /// </summary>
    internal static bool Same(TextBox a, TextBox b) => a.Text.Length is >= 3 and <= 64 && !string.IsNullOrWhiteSpace(a.Text) && a.Text == b.Text;
}

/// <summary>
/// Tracks per-key ownership so a remote session receives complete press/release pairs. A key
/// pressed while inactive is passed on locally, and a key pressed while active is owned and
/// forwarded until it is released.
/// </summary>
sealed class ShortcutRouting
{
    /// <summary>
    /// Keys currently held down. They are used to tell a fresh press from auto-repeat, and Seed
    /// preloads keys already down so they are not treated as fresh.
    /// </summary>
    readonly HashSet<int> physical = [];
    readonly HashSet<int> owned = [];
    /// <summary>
    /// Owned keys whose forwarding was cut off. Their remaining events are suppressed until
    /// release.
    /// </summary>
    readonly HashSet<int> cancelled = [];
    /// <summary>
    /// Key-state array in the Windows layout: bit 0x80 means down and bit 1 means toggled. Only the
    /// keys Toggle accepts ever get bit 1.
    /// </summary>
    readonly byte[] toggles = new byte[256];
    static bool Toggle(int key) => key is 0x14 or 0x90 or 0x91;
    internal void Seed(int key) => physical.Add(key);
    internal void SeedToggle(int key, bool enabled) { if (Toggle(key)) toggles[key] = (byte)(enabled ? 1 : 0); }
    /// <summary>
    /// Every key currently owned becomes cancelled. It stays owned, so its later events are
    /// swallowed rather than leaking through locally.
    /// </summary>
    internal void Cancel() => cancelled.UnionWith(owned);
    /// <summary>
    /// Builds a snapshot from the toggles, with the high bit set on owned, uncancelled keys. Each
    /// of the three pairs of entries is ORed into one combined entry, so either member of a pair
    /// marks the combined entry too.
    /// </summary>
    internal byte[] State()
    {
        var current = (byte[])toggles.Clone();
        foreach (var key in owned) if (!cancelled.Contains(key)) current[key] |= 0x80;
        current[0x10] |= (byte)(current[0xA0] | current[0xA1]);
        current[0x11] |= (byte)(current[0xA2] | current[0xA3]);
        current[0x12] |= (byte)(current[0xA4] | current[0xA5]);
        return current;
    }
    internal ShortcutRoute Route(int key, bool down, bool active)
    {
        // Codes outside 1..254 are never tracked.
        if (key is < 1 or > 254) return ShortcutRoute.Pass;
        // Losing focus cancels whatever is owned, so keys held during the switch cannot be
        // forwarded afterwards.
        if (!active) Cancel();
        var fresh = down && physical.Add(key);
        if (!down) physical.Remove(key);
        // Toggle state flips only on a fresh press, so auto-repeat does not flip it again.
        if (fresh && Toggle(key)) toggles[key] ^= 1;
        if (owned.Contains(key))
        {
            var transmit = active && !cancelled.Contains(key);
            // The release ends ownership, so the key's next press is judged from scratch. For
            // example, after a cancel, down returns Suppress, up returns Suppress, and the next
            // down while inactive returns Pass.
            if (!down) { owned.Remove(key); cancelled.Remove(key); }
            return transmit ? ShortcutRoute.Forward : ShortcutRoute.Suppress;
        }
        if (active && fresh) { owned.Add(key); return ShortcutRoute.Forward; }
        return ShortcutRoute.Pass;
    }
}
sealed partial class SystemShortcutKeyboard : IDisposable
{
    /// <summary>
    /// Guards the shared hub, the user count and each instance's disposed flag.
    /// </summary>
    static readonly object sharedLock = new();
    static Hub? shared;
    static int users;
    readonly Hub hub;
    readonly Action<int, uint, bool, byte[]> dispatch;
    bool disposed;
    internal SystemShortcutKeyboard(Action<int, uint, bool, byte[]> dispatch)
    {
        this.dispatch = dispatch;
        // The first keyboard creates the hub. Later ones reuse it, and after the count reaches
        // zero a new keyboard creates a fresh hub.
        lock (sharedLock) { hub = shared ??= new(); users++; }
    }
    internal bool Active => hub.IsTarget(this);
    internal bool Available => hub.Ready;
    internal void Update(nint window, nint view) => hub.Publish(this, window, view);
    internal void Suspend() => hub.Remove(this);
    /// <summary>
    /// The disposed check sits under the lock, so a second Dispose does not decrement the count
    /// twice. The last user stops the hub.
    /// </summary>
    public void Dispose()
    {
        lock (sharedLock)
        {
            if (disposed) return;
            disposed = true; Suspend();
            if (--users == 0) { shared = null; hub.Stop(); }
        }
    }
    sealed partial class Hub
    {
        /// <summary>
        /// The delegate handed to SetWindowsHookEx is held in a field so the garbage collector
        /// cannot free it while native code still calls it.
        /// </summary>
        readonly HookProc callback;
        readonly Thread thread;
        /// <summary>
        /// gate serialises target switches against each other and against reads of the routing
        /// state.
        /// </summary>
        readonly object gate = new();
        readonly ShortcutRouting routing = new();
        SystemShortcutKeyboard? target;
        nint window, view, hook;
        bool forwarding, stopped;
        uint threadId;
        [DllImport("user32.dll")] static extern bool GetGUIThreadInfo(uint thread, ref GuiThreadInfo info);
        [DllImport("user32.dll")] static extern bool IsChild(nint parent, nint child);
        [DllImport("user32.dll", SetLastError = true)] static extern nint SetWindowsHookEx(int type, HookProc callback, nint module, uint thread);
        [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(nint hook);
        [DllImport("user32.dll")] static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
        [DllImport("user32.dll")] static extern nint GetForegroundWindow();
        [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll")] static extern short GetKeyState(int key);
        [DllImport("user32.dll")] static extern bool PeekMessage(out NativeMessage message, nint window, uint min, uint max, uint remove);
        [DllImport("user32.dll")] static extern int GetMessage(out NativeMessage message, nint window, uint min, uint max);
        [DllImport("user32.dll")] static extern bool TranslateMessage(ref NativeMessage message);
        [DllImport("user32.dll")] static extern nint DispatchMessage(ref NativeMessage message);
        [DllImport("user32.dll")] static extern bool PostThreadMessage(uint thread, uint message, nuint wParam, nint lParam);
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern nint GetModuleHandle(string name);
        delegate nint HookProc(int code, nint message, nint data);
        struct GuiThreadInfo { public uint size, flags; public nint active, focus, capture, menuOwner, moveSize, caret; public int left, top, right, bottom; }
        struct KeyboardInput { public uint key, scan, flags, time; public nuint extra; }
        struct NativeMessage { public nint window; public uint message; public nuint wParam; public nint lParam; public uint time; public int x, y; public uint reserved; }
        internal Hub()
        {
            callback = Handle;
            thread = new(Run) { IsBackground = true, Name = "SyriVan system shortcuts" };
            thread.Start();
        }
        internal bool IsTarget(SystemShortcutKeyboard owner) { lock (gate) return ReferenceEquals(target, owner); }
        /// <summary>
        /// Calls that arrive after Stop, from a disposed owner, or with a zero window handle are
        /// ignored. Switching to a new owner first cancels routing, so keys owned by the old target
        /// are suppressed until released.
        /// </summary>
        internal void Publish(SystemShortcutKeyboard owner, nint handle, nint focusView)
        {
            lock (gate)
            {
                if (stopped || owner.disposed || handle == IntPtr.Zero) return;
                if (!ReferenceEquals(target, owner)) { routing.Cancel(); forwarding = false; target = owner; }
                window = handle; view = focusView;
            }
        }
        internal void Remove(SystemShortcutKeyboard owner)
        {
            lock (gate)
            {
                // Only the current target can clear itself. A Remove from any other keyboard
                // leaves the routing untouched.
                if (!ReferenceEquals(target, owner)) return;
                routing.Cancel(); forwarding = false; target = null; window = IntPtr.Zero;
            }
        }
        internal void Stop()
        {
            lock (gate)
            {
                stopped = true; routing.Cancel(); target = null;
                // threadId stays 0 until set. In that case no message is posted and only the
                // stopped flag takes effect.
                if (threadId != 0) PostThreadMessage(threadId, 0x12, UIntPtr.Zero, IntPtr.Zero);
            }
        }
    }
}
/// <summary>
/// Parses and formats #RRGGBB tab colours and chooses readable text for them.
/// </summary>
static class TabColors
{
    internal const string DefaultSelected = "#5D308C";
    internal const string DefaultIdle = "#E5ECF6";
    internal static Color Parse(string? value, string fallback)
    {
        // Any value that is not exactly seven characters with a leading # and hex digits falls
        // back. The fallback is parsed with DefaultSelected as its own fallback, which is valid,
        // so the recursion ends. For example, "#FF8000" gives (255, 128, 0).
        if (value is not { Length: 7 } || value[0] != '#' || !int.TryParse(value[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var color)) return Parse(fallback, DefaultSelected);
        return Color.FromArgb((color >> 16) & 255, (color >> 8) & 255, color & 255);
    }
    internal static string Format(Color color) => "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
    /// <summary>
    /// Uses the sRGB relative luminance and contrast-ratio formulas and picks the text colour with
    /// the higher contrast. White gives luminance 1, so black scores 21 against white's 1 and black
    /// wins. Pure black gives 1 against 21, so white wins.
    /// </summary>
    internal static Color Foreground(Color background)
    {
        static double Linear(byte channel)
        {
            double value = channel / 255d;
            return value <= .04045 ? value / 12.92 : Math.Pow((value + .055) / 1.055, 2.4);
        }
        var luminance = .2126 * Linear(background.R) + .7152 * Linear(background.G) + .0722 * Linear(background.B);
        var withBlack = (luminance + .05) / .05;
        var withWhite = 1.05 / (luminance + .05);
        return withBlack >= withWhite ? Color.Black : Color.White;
    }
}
/// <summary>
/// Non-activating, topmost popup that shows the newest running transfer and hides itself shortly
/// after the last one ends.
/// </summary>
public sealed class TransferProgressView : Form
{
    readonly Label description = new() { Dock = DockStyle.Top, Height = 65, AutoEllipsis = true };
    readonly ProgressBar bar = new() { Dock = DockStyle.Bottom, Height = 24, Maximum = 100 };
    // Keeps insertion order even after removals, so the last entry is the newest transfer.
    readonly System.Collections.Specialized.OrderedDictionary active = new();
    /// <summary>
    /// The delay runs after the last transfer ends: 2.5 s normally and 6 s after a failure.
    /// </summary>
    readonly System.Windows.Forms.Timer dismiss = new() { Interval = 2500 };
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Func<Form?>? OwnerWindow { get; set; }
    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams { get { var parameters = base.CreateParams; parameters.ExStyle |= 0x08000000; return parameters; } }
    public TransferProgressView()
    {
        Text = "SyriVan · Copiando archivos"; ClientSize = new Size(470, 115); Padding = new Padding(16); Font = new Font("Segoe UI", 9f); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = ControlBox = false; ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual;
        Controls.Add(description); Controls.Add(bar);
        dismiss.Tick += (_, _) => { dismiss.Stop(); if (active.Count == 0) Hide(); };
    }
    public void UpdateProgress(TransferProgress progress)
    {
        if (IsDisposed || !progress.Active) return;
        // The direction prefix keeps a send and a receive that share a TransferId from overwriting
        // each other.
        var key = (progress.Sending ? "S" : "R") + progress.TransferId;
        if (progress.Finished || progress.Failed) active.Remove(key); else active[key] = progress;
        dismiss.Stop();
        // When the finishing transfer was the last one, its own final state is shown.
        var current = active.Count > 0 ? active.Values.Cast<TransferProgress>().Last() : progress;
        // A negative Total means the size is unknown, so the bar animates instead of filling.
        // Percent must stay within 0..100, because ProgressBar rejects values outside its range.
        bar.Style = current.Total < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        bar.Value = current.Percent;
        description.ForeColor = current.Failed ? Color.Firebrick : Color.Black;
        description.Text = $"{(current.Sending ? "Enviando" : "Recibiendo")}: {current.Percent}% · {current.Bytes / 1048576.0:F1}/{Math.Max(0, current.Total) / 1048576.0:F1} MiB\n{current.Phase}";
        if (active.Count > 1) description.Text += $"\n{active.Count} transferencias activas";
        // Placement happens only when the popup is shown again, so a visible popup is not moved
        // between updates. The bottom-right offset is clamped so the popup stays within the
        // working area.
        if (!Visible)
        {
            var sourceWindow = OwnerWindow?.Invoke();
            var area = sourceWindow is not null ? Screen.FromControl(sourceWindow).WorkingArea : Screen.PrimaryScreen!.WorkingArea;
            Location = new Point(Math.Max(area.Left, area.Right - Width - 16), Math.Max(area.Top, area.Bottom - Height - 16)); Show();
        }
        // The timer only hides the popup if no transfer started in the meantime, because its Tick
        // checks the count again.
        if (active.Count == 0) { dismiss.Interval = current.Failed ? 6000 : 2500; dismiss.Start(); }
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) dismiss.Dispose();
        base.Dispose(disposing);
    }
    /// <summary>
    /// Drops all tracked transfers and hides at once, skipping the dismiss delay.
    /// </summary>
    public void ResetProgress()
    {
        dismiss.Stop(); active.Clear();
        if (!IsDisposed) Hide();
    }
}
/// <summary>
/// Saved entry for a computer connected to before, with an optional remembered password and flags
/// for which kind of password it was.
/// </summary>
public sealed class RecentComputer
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? SavedPassword { get; set; }
    public bool SavedEmergency { get; set; }
    public bool SavedUnattended { get; set; }
    public DateTime LastConnected { get; set; }
}
