using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using SyriVan.Compatibility;
using SyriVan.Shared;

namespace SyriVan.Client;

/// <summary>
/// The host: keeps this PC registered at the relay as AGENT, lets in one paired viewer at a time
/// and streams the screen to it while the viewer's tab is selected.
/// </summary>
internal sealed partial class RemoteDesktopSession : IDisposable
{
    readonly RelayProfile profile;
    readonly string id, scope;
    readonly Func<AccessCredentials> credentials;
    readonly ResumeStore resume;
    readonly SynchronizationContext ui;
    readonly Action<bool> activeChanged;
    readonly CancellationTokenSource stop = new();
    readonly object gate = new();
    /// <summary>
    /// failures and lockedUntil are touched only under gate.
    /// </summary>
    int failures;
    long lockedUntil;
    volatile Wire? wire;
    // The viewer's state; one session at a time.
    volatile bool selected;
    /// <summary>
    /// Quality is kept between 1 and 100, and each session starts at 92.
    /// </summary>
    volatile int quality = 92;
    // Set when the next frame must be a full one.
    int full;
    // Held input, touched only under InputGuard's lock.
    readonly Dictionary<int, NativeKeyStroke> keys = [];
    readonly HashSet<string> buttons = [];
    int pointerX, pointerY;
    public bool Active { get; private set; }

    public RemoteDesktopSession(RelayProfile profile, string id, Func<AccessCredentials> credentials, ResumeStore resume, SynchronizationContext ui, Action<bool> activeChanged)
    {
        this.profile = profile; this.id = id; this.credentials = credentials; this.resume = resume; this.ui = ui; this.activeChanged = activeChanged;
        scope = ResumeGrant.ProfileScope(profile);
    }

    public void Start() => _ = Task.Run(Listen);

    async Task Listen()
    {
        while (!stop.IsCancellationRequested)
        {
            // After a clean end the relay is reopened at once. A failed session waits 1 s, and a
            // relay that could not be reached waits 5 s.
            var delay = 0;
            try
            {
                using var relay = await RelayConnection.Open(profile, "AGENT", id, stop.Token);
                try { await Serve(relay.Wire, stop.Token); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { delay = 1000; Log(ex); }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { delay = 5000; }
            try { await Task.Delay(delay, stop.Token); } catch (OperationCanceledException) { }
        }
    }

    static void Log(Exception ex)
    {
        try { File.AppendAllText(Path.Combine(IdentityStore.Root, "connection-errors.log"), $"{DateTime.Now:u} {ex.GetType().Name}: {ex.Message}{Environment.NewLine}"); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    // Five failed logins in a row lock logins out for a minute.
    bool Allowed() { lock (gate) return Compat.TickCount64 >= lockedUntil; }
    /// <summary>
    /// The fifth failure in a row locks for 60000 ms and resets the count, so the next five tries
    /// are allowed after the minute.
    /// </summary>
    void Result(bool valid)
    {
        lock (gate)
            if (valid) failures = 0;
            else if (++failures >= 5) { failures = 0; lockedUntil = Compat.TickCount64 + 60000; }
    }

    async Task Serve(Wire connection, CancellationToken ct)
    {
        ResumeGrant? resumed = null;
        var mode = "";
        await SessionAuth.Host(connection, credentials, Allowed, Result, ct, authenticated: m => mode = m,
            resumeKey: (ticket, viewer) => (resumed = resume.FindHost(ticket, viewer, id, scope, DateTime.UtcNow))?.Secret);
        // A resumed session keeps the access of the login that issued its grant.
        if (mode == "resume") mode = resumed!.Mode;
        // The session ends when the host stops or the wire closes, whichever comes first.
        using var session = CancellationTokenSource.CreateLinkedTokenSource(ct, connection.ClosedToken);
        using var direct = await DirectImages.Negotiate(connection, profile, true, session.Token);
        // Nothing that arrives on the direct route is used by the host.
        direct.Start(_ => { }, _ => { }, session.Token);
        string name;
        using (var hello = CancellationTokenSource.CreateLinkedTokenSource(session.Token))
        {
            // The viewer has 8 s to open with its hello.
            hello.CancelAfter(8000);
            var first = await connection.Receive(hello.Token);
            // Code 26 marks the tab protocol, and any other viewer is refused with this message.
            if (first?.Type != "sessionHello" || first.Code != 26) throw new IOException("Actualiza ambos equipos a SyriVan 2.6 para usar pestañas con pausa.");
            var viewer = first.Id ?? "";
            name = string.IsNullOrWhiteSpace(first.Text) ? ClientIdentity.Format(viewer) : $"{first.Text} ({ClientIdentity.Format(viewer)})";
            await connection.Send(new("sessionHello", Text: Environment.MachineName, X: 37, Code: 26), hello.Token);
            // A viewer without a valid ID gets an empty grant, which it ignores.
            var grant = ClientIdentity.ValidId(viewer) ? resume.Issue(id, viewer, scope, mode, DateTime.UtcNow) : null;
            // Size carries the expiry in ticks, Down marks emergency access and Code 1 marks
            // unattended access.
            await connection.Send(new("resumeGrant", grant?.Ticket, grant?.Secret, Size: grant?.ExpiresUtc.Ticks ?? 0,
                Down: mode == "emergency", Code: mode == "unattended" ? 1 : 0), hello.Token);
        }
        // Read for each session, so a changed send width applies to the next viewer.
        var sendWidth = UserPreferences.Load().SendWidth;
        ClipboardBridge? clipboard = null;
        SessionNotice? notice = null;
        TransferProgressView? transfer = null;
        // Progress is posted to the UI thread, and the window appears with the first update.
        var files = new DeferredFiles(connection, Path.Combine(IdentityStore.Root, "Received22"), progress => ui.Post(_ => (transfer ??= new()).UpdateProgress(progress), null), session.Token);
        var guard = new InputGuard(packet => Inject(packet), Release);
        using var ticks = new System.Threading.Timer(_ => guard.Tick(), null, 250, 250);
        var frames = Task.CompletedTask;
        // Each viewer starts unselected, so no capture runs before its first sessionState.
        selected = false; quality = 92;
        // Publishing the wire lets Maintenance and Dispose reach this viewer.
        wire = connection; Active = true; activeChanged(true);
        try
        {
            // The clipboard bridge and the windows belong to the UI thread.
            ui.Send(_ => { clipboard = new(files, _ => { }); (notice = new(name)).Show(); }, null);
            frames = Task.Run(() => Stream(connection, direct, guard, sendWidth, session.Token));
            while (true)
            {
                var p = await connection.ReceiveSession(session.Token);
                if (p is null || p.Type == "end") break;
                switch (p.Type)
                {
                    case "sessionState":
                        quality = Compat.Clamp(p.Code, 1, 100);
                        // Held input is let go when the tab is left; a full frame follows a selection.
                        if (!p.Down) guard.Suspend();
                        // full is set before selected, so the first frame after a selection is
                        // always a full one.
                        Volatile.Write(ref full, 1); selected = p.Down; clipboard!.Enabled = p.Down;
                        // The ack echoes Size so the viewer can match it to its request.
                        await connection.Send(new("sessionStateAck", Size: p.Size), session.Token);
                        break;
                    case "imageQuality": quality = Compat.Clamp(p.Code, 1, 100); break;
                    case "input": guard.Apply(p); break;
                    case "ping" or "operatorMaintenance": break;
                    default: await files.Handle(p); break;
                }
            }
        }
        finally
        {
            // The wire is cleared first so Maintenance and Dispose stop sending to it.
            wire = null; Active = false; selected = false;
            session.Cancel();
            connection.Dispose();
            // The frame loop must finish before the guard and files are disposed.
            try { await frames; } catch (Exception ex) when (ex is not OutOfMemoryException) { }
            guard.Dispose(); files.Dispose();
            // These objects were created on the UI thread and are disposed there.
            ui.Post(_ => { clipboard?.Dispose(); notice?.Close(); transfer?.Dispose(); }, null);
            activeChanged(false);
        }
    }

    async Task Stream(Wire connection, DirectImages direct, InputGuard guard, int sendWidth, CancellationToken ct)
    {
        var adaptive = new AdaptiveStream();
        var recovery = new CaptureRecovery();
        using var encoder = new ScreenImageEncoder();
        Bitmap? screen = null, frame = null;
        byte[]? previous = null, spare = null;
        bool paused = false;
        long number = 0, sent = 0;
        void Reset() { screen?.Dispose(); frame?.Dispose(); screen = frame = null; }
        void Capture()
        {
            var bounds = Screen.PrimaryScreen!.Bounds;
            // Scale is never above 1. For example, a 2560x1440 screen with send width 1920 and a
            // large enough MaxDimension gives 0.75, which is 1920x1080.
            var scale = Math.Min(1, Math.Min((double)Math.Min(sendWidth, adaptive.MaxDimension) / bounds.Width, (double)adaptive.MaxDimension / bounds.Height));
            var size = new Size(Math.Max(1, (int)(bounds.Width * scale)), Math.Max(1, (int)(bounds.Height * scale)));
            // A change of resolution reallocates the capture and drops the scaled frame.
            if (screen?.Size != bounds.Size) { Reset(); screen = new(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb); }
            using (var graphics = Graphics.FromImage(screen)) graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            // Unscaled, frame is the same bitmap as screen. Each disposal checks for that so
            // screen is never freed through frame.
            if (size == bounds.Size) { if (frame != screen) frame?.Dispose(); frame = screen; return; }
            if (frame?.Size != size) { if (frame != screen) frame?.Dispose(); frame = new(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb); }
            using (var graphics = Graphics.FromImage(frame)) graphics.DrawImage(screen, new Rectangle(Point.Empty, size));
        }
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Keeps the viewer's read deadline on the relay alive while no frames go through it.
                if (Compat.TickCount64 - sent > 1000) { await connection.Send(new("ping"), ct); sent = Compat.TickCount64; }
                // Unselected tabs poll every 50 ms without capturing.
                if (!selected) { await Task.Delay(50, ct); continue; }
                var started = Stopwatch.GetTimestamp();
                if (!recovery.Try(Capture, Reset))
                {
                    // captureState is sent once when a pause starts and once when it ends, not on
                    // every retry.
                    if (!paused) { paused = true; await connection.Send(new("captureState", Down: true), ct); }
                    await Task.Delay(500, ct);
                    continue;
                }
                // The viewer drops its picture while paused, so recovery starts with a full frame.
                if (paused) { paused = false; Volatile.Write(ref full, 1); await connection.Send(new("captureState", Down: false), ct); }
                int width = frame!.Width, height = frame.Height, level = Math.Min(quality, adaptive.Quality);
                var pixels = ScreenHash.Pixels(frame, spare);
                var whole = new FrameChanges.Region(0, 0, width, height);
                // The flag is consumed atomically. previous is set once a frame exists, and
                // selection always sets full first, so the first frame is always whole.
                var changed = Interlocked.Exchange(ref full, 0) == 1 ? whole : FrameChanges.Find(previous!, pixels, width, height);
                var now = Compat.TickCount64;
                byte[] Encode(FrameChanges.Region r)
                {
                    var area = new Rectangle(r.X, r.Y, r.Width, r.Height);
                    using var part = frame.Clone(area, frame.PixelFormat);
                    return encoder.Encode(part, pixels, width, area, level, now);
                }
                byte[] image;
                // Width 0 means nothing changed. A frame is still sent, carrying the cursor and
                // the input ticket.
                if (changed.Width == 0) image = FrameChanges.Wrap([], width, height, -1, -1);
                else if (changed == whole) image = Encode(whole);
                else
                {
                    // Separate tiles when they cover well under the box around all changes.
                    var tiles = FrameTiles.Find(previous!, pixels, width, height);
                    // For example, tiles totalling 40,000 pixels inside a 100,000-pixel box give
                    // 80,000, which is less than 100,000, so the tiles are sent.
                    image = tiles.Count > 1 && tiles.Sum(t => (long)t.Width * t.Height) * 2 < (long)changed.Width * changed.Height
                        ? FrameTiles.Wrap(width, height, tiles.Select(t => new FrameTiles.Patch(t.X, t.Y, Encode(t))).ToList())
                        : FrameChanges.Wrap(Encode(changed), width, height, changed.X, changed.Y);
                }
                // The two pixel buffers alternate, and spare goes back to Pixels on the next
                // frame.
                spare = previous; previous = pixels;
                var packet = new Packet("frame", guard.FrameTicket(), Data: FrameEnvelope.Wrap(image, RemoteCursor.Read()), Size: ++number);
                var sending = Stopwatch.GetTimestamp();
                // Frames on the direct route leave the relay idle, so only a relay send counts for the ping.
                if (!direct.IsDirectAvailable || !await direct.TrySend(packet, ct)) { await connection.Send(packet, ct); sent = Compat.TickCount64; }
                var done = Stopwatch.GetTimestamp();
                adaptive.Observe(packet.Data!.Length, (done - sending) * 1000.0 / Stopwatch.Frequency, (done - started) * 1000.0 / Stopwatch.Frequency, true, changed.Width > 0);
                await Task.Delay(adaptive.IntervalMilliseconds, ct);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failed send ends the session; the receive loop wakes up on the closed wire.
            if (!ct.IsCancellationRequested) { Log(ex); connection.Dispose(); }
        }
        finally { Reset(); }
    }

    DesktopInputResult Inject(Packet input)
    {
        try
        {
            switch (input.Text)
            {
                case "key":
                    var stroke = NativeInputPlan.Key(input.Code, MapVirtualKey((uint)input.Code, 4), input.Down);
                    // Held keys are recorded so Release can lift them when the tab is left.
                    if (input.Down) keys[input.Code] = stroke; else keys.Remove(input.Code);
                    return Send([Keyboard(stroke)]);
                case "text":
                    var value = (char)input.Code;
                    var window = new StringBuilder(256);
                    // GetClassName returns 0 on failure, and the window is then treated as not a
                    // console.
                    var console = GetClassName(GetForegroundWindow(), window, window.Capacity) > 0 && NativeInputPlan.ConsoleClass(window.ToString());
                    // 0x14 is VK_CAPITAL, and the low bit of GetKeyState is its toggle state.
                    return Send([.. NativeInputPlan.Text(value, keys, console, VkKeyScan(value), (GetKeyState(0x14) & 1) != 0, key => MapVirtualKey((uint)key, 4)).Select(Keyboard)]);
                case "move" or "left" or "right" or "middle" or "wheel":
                    (pointerX, pointerY) = (input.X, input.Y);
                    if (input.Text is not ("move" or "wheel")) { if (input.Down) buttons.Add(input.Text); else buttons.Remove(input.Text); }
                    return Send([Mouse(input.Text, input.Down, input.Code)]);
                default: return DesktopInputResult.Rejected;
            }
        }
        catch (IOException) { return DesktopInputResult.Unavailable; }
    }

    void Release()
    {
        // Nothing is sent when no key or button is held.
        if (keys.Count == 0 && buttons.Count == 0) return;
        try { Send([.. keys.Values.Select(k => Keyboard(NativeInputPlan.Up(k))), .. buttons.Select(b => Mouse(b, false, 0))]); }
        catch (IOException) { }
        finally { keys.Clear(); buttons.Clear(); }
    }

    Input Mouse(string kind, bool down, int delta)
    {
        var stroke = NativeInputPlan.Mouse(Screen.PrimaryScreen!.Bounds, SystemInformation.VirtualScreen, pointerX, pointerY, kind, down, delta);
        return new() { Type = 0, Data = new() { Mouse = new() { Dx = stroke.Dx, Dy = stroke.Dy, Data = stroke.Data, Flags = stroke.Flags } } };
    }

    static Input Keyboard(NativeKeyStroke stroke) =>
        new() { Type = 1, Data = new() { Keyboard = new() { Key = stroke.Key, Scan = stroke.Scan, Flags = stroke.Flags } } };

    static DesktopInputResult Send(Input[] inputs) =>
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) == inputs.Length ? DesktopInputResult.Applied : DesktopInputResult.Failed;

    /// <summary>Warns a connected viewer that the session is about to end ("update" or "windows").</summary>
    public async Task Maintenance(string reason)
    {
        var current = wire;
        if (current is null) return;
        // The warning gets at most 1.5 s so a stuck wire cannot hold up an update or shutdown.
        using var timeout = new CancellationTokenSource(1500);
        try { await current.Send(new("maintenance", Text: reason), timeout.Token); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (stop.IsCancellationRequested) return;
        var current = wire;
        // The viewer gets up to 1 s to receive "end" before the wire is closed.
        try { current?.Send(new("end")).Wait(1000); } catch (AggregateException) { }
        stop.Cancel();
        current?.Dispose();
    }
}
