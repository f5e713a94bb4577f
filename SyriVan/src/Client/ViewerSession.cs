/*
 * Runs the viewer side of a remote session: saved operator preferences, one tab-hosted session per
 * remote computer, and COM objects that offer incoming files to OLE drag-and-drop or clipboard
 * consumers as virtual files. UserPreferences loads and saves a JSON file that passes through
 * IdentityStore.Protect, and records recent connections. ViewerSession.Run takes a connection
 * through authentication, image negotiation, a versioned hello and an optional resume grant, then
 * runs a receive loop while a heartbeat pings once a second. Select and SetFocusWanted decide
 * which session shows frames, sends input and uses the clipboard; Select waits for a numbered
 * acknowledgement that the receive loop delivers. VirtualFiles serves a file-group descriptor plus
 * DeferredReadStream objects whose content DeferredFiles fetches lazily, and FormatEnumerator
 * lists those formats.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SyriVan.Compatibility;
using SyriVan.Shared;

namespace SyriVan.Client;

public sealed class UserPreferences
{
    public string SelectedTabColor { get; set; } = TabColors.DefaultSelected;
    public string IdleTabColor { get; set; } = TabColors.DefaultIdle;
    public string OperatorName { get; set; } = Environment.UserName;
    public int SendWidth { get; set; } = 1920;
    public int VisualSettingsVersion { get; set; }
    public int ImageQuality { get; set; } = 92;
    public string UpdateManifestUrl { get; set; } = "https://updates.example/syrivan/update.json";
    /// <summary>
    /// Load reads PermanentPassword only to move it into UnattendedPassword when that is still
    /// null, then clears it.
    /// </summary>
    public string? PermanentPassword { get; set; }
    public string? UnattendedPassword { get; set; }
    public string? EmergencyPassword { get; set; }
    /// <summary>
    /// Save keeps at most 30 entries, ordered newest first by LastConnected.
    /// </summary>
    public List<RecentComputer> Recent { get; set; } = [];
    private static string FileName => Path.Combine(IdentityStore.Root, "preferences.dat");
    public static UserPreferences Load()
    {
        Directory.CreateDirectory(IdentityStore.Root);
        // A missing file and a JSON null both give defaults. Bytes pass through
        // IdentityStore.Protect with false here and with true in Save.
        var preferences = File.Exists(FileName) ? JsonSerializer.Deserialize<UserPreferences>(IdentityStore.Protect(File.ReadAllBytes(FileName), false)) ?? new() : new();
        // The migration is saved at once, so it runs only on the first load that finds the old
        // field.
        if (preferences.UnattendedPassword == null && preferences.PermanentPassword != null)
        {
            preferences.UnattendedPassword = preferences.PermanentPassword;
            preferences.PermanentPassword = null;
            preferences.Save();
        }
        // Ids are rewritten only in memory here; they reach disk at the next Save, which the
        // version block below triggers for files still below version 1.
        foreach (var recent in preferences.Recent) recent.Id = ClientIdentity.Migrate(recent.Id);
        // One-time upgrade: a stored width of 900 becomes 1920 and any other width is kept.
        // Setting the version to 1 stops this from running again.
        if (preferences.VisualSettingsVersion < 1)
        {
            if (preferences.SendWidth == 900) preferences.SendWidth = 1920;
            preferences.VisualSettingsVersion = 1; preferences.Save();
        }
        return preferences;
    }
    public void Save()
    {
        // Example: with 31 entries, the one with the oldest LastConnected is dropped and the list
        // is replaced by a new sorted one.
        Recent = [.. Recent.OrderByDescending(x => x.LastConnected).Take(30)];
        // Writes a .tmp sibling first and only then hands it to Compat.ReplaceFile.
        File.WriteAllBytes(FileName + ".tmp", IdentityStore.Protect(JsonSerializer.SerializeToUtf8Bytes(this), true));
        Compat.ReplaceFile(FileName + ".tmp", FileName);
    }
    /// <summary>
    /// Finds or adds the entry by exact Id, updates it, and saves the whole preferences file on
    /// every call.
    /// </summary>
    public void Connected(string id, string name, string password, bool remember, bool emergency)
    {
        var recent = Recent.FirstOrDefault(x => x.Id == id);
        if (recent == null) { recent = new() { Id = id }; Recent.Add(recent); }
        // Examples: name "  PC1 " gives "PC1"; a blank name keeps an earlier "Office"; a blank
        // name with no earlier name falls back to the id.
        recent.Name = string.IsNullOrWhiteSpace(name) ? string.IsNullOrWhiteSpace(recent.Name) ? id : recent.Name : name.Trim();
        recent.LastConnected = DateTime.UtcNow;
        recent.SavedEmergency = emergency;
        // When remember is false, any password saved earlier for this computer is cleared.
        recent.SavedPassword = remember ? password : null;
        Save();
    }
}

/// <summary>
/// One remote connection hosted in a tab. Run owns the transport and the helpers it builds; Select,
/// SetFocusWanted and Notify only act after Run has set Ready.
/// </summary>
internal sealed class ViewerSession : IDisposable
{
    /// <summary>
    /// Cancelled by Dispose or when Run ends. It stops the receive loop, the heartbeat, helper work
    /// and any pending Select wait.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private readonly Action<string> status;
    private Wire? wire;
    private DirectImages? direct;
    private DeferredFiles? files;
    private ClipboardBridge? clipboard;
    private InputSender? input;
    /// <summary>
    /// Completed by the receive loop when a sessionStateAck carries the current stateNumber. Select
    /// replaces it on each change.
    /// </summary>
    private TaskCompletionSource<bool>? stateAck;
    private long stateNumber;
    /// <summary>
    /// The two support flags are set from the remote's hello level in Run and stay false until
    /// then.
    /// </summary>
    private bool disposed, supportsImageQuality, supportsContinuation;
    private int imageQuality;
    private readonly string operatorName;
    /// <summary>
    /// Select can only make the session visible while this is true.
    /// </summary>
    private bool focusWanted;
    public string Id { get; }
    public TabPage Page { get; }
    public bool Selected { get; private set; }
    public bool Ready { get; private set; }
    public RemoteView View { get; }
    public string Stage { get; private set; } = "Crear sesión";
    public bool WasConnected { get; private set; }
    public bool UserClosed { get; private set; }
    public bool EndedNormally { get; private set; }
    /// <summary>
    /// Holds "update" or "windows" from a maintenance message, otherwise "interrupted".
    /// </summary>
    public string InterruptionReason { get; private set; } = "interrupted";
    /// <summary>
    /// Set only when the remote sends a grant that passes ResumeGrant.Valid.
    /// </summary>
    public ResumeGrant? Continuation { get; private set; }

    /// <summary>
    /// Clamps to 1..100, for example 0 gives 1 and 150 gives 100. The value is sent at once only
    /// for a ready, selected session whose remote supports it; otherwise it goes out with the next
    /// sessionState from Select.
    /// </summary>
    public async Task SetImageQuality(int percent)
    {
        imageQuality = Math.Max(1, Math.Min(100, percent));
        if (Ready && Selected && supportsImageQuality && !disposed)
            await wire!.Send(new("imageQuality", Code: imageQuality), stop.Token);
    }

    /// <summary>
    /// Losing focus hides the view, clears queued input, disables the clipboard and pauses data
    /// immediately, with no remote handshake. Gaining focus shows nothing until Select runs.
    /// </summary>
    public void SetFocusWanted(bool value)
    {
        focusWanted = value;
        if (!value)
        {
            View.SetSelected(false);
            input?.Clear();
            if (clipboard != null) clipboard.Enabled = false;
            wire?.PauseData(true);
        }
    }

    public ViewerSession(string id, string name, Icon icon, Action<string> status, int quality = 92, string? operatorName = null)
    {
        imageQuality = Math.Max(1, Math.Min(100, quality));
        Id = id;
        this.status = status;
        this.operatorName = string.IsNullOrWhiteSpace(operatorName) ? Environment.UserName : operatorName;
        // Until Run reads the remote name, the tab shows the given name or the formatted id.
        Page = new(string.IsNullOrWhiteSpace(name) ? ClientIdentity.Format(id) : name);
        View = new(icon, packet =>
        {
            if (View?.SessionSelected == true) input?.Enqueue(packet);
        })
        { TopLevel = false, FormBorderStyle = FormBorderStyle.None, Dock = DockStyle.Fill };
        Page.Padding = Padding.Empty;
        View.Margin = Padding.Empty;
        Page.Controls.Add(View);
        View.Show();
    }

    /// <summary>
    /// Stages run in a fixed order, and Stage records the current one for error reporting. Ready
    /// turns true only after every helper exists, and the finally block tears down the transport
    /// and helpers whether the loop ends normally or by exception.
    /// </summary>
    public async Task Run(RelayProfile settings, string password, bool emergency, Action<string> connected, string viewerId = "", ResumeGrant? resume = null, Action<ResumeGrant>? issued = null)
    {
        var ct = stop.Token;
        Stage = "Conexión TLS al servidor";
        // The relay is opened in the "CLIENT" role for this Id and disposed when Run returns.
        using var relay = await RelayConnection.Open(settings, "CLIENT", Id, ct); var transport = relay.Wire; wire = transport;
        Stage = "Validar clave de acceso";
        // A fresh connection authenticates with the password in "emergency" or "auto" mode; a
        // resume uses the grant's secret and ticket together with viewerId.
        if (resume == null)
            await SessionAuth.ViewerMode(transport, password, ct, emergency ? "emergency" : "auto");
        else
            await SessionAuth.ViewerMode(transport, resume.Secret, ct, "resume", resume.Ticket, viewerId);
        Stage = "Negociar imágenes P2P o relay";
        direct = await DirectImages.Negotiate(transport, settings, false, ct);
        Stage = "Identificar equipo remoto";
        // The hello exchange, including the optional grant, must finish within 8 seconds or be
        // cancelled with the session.
        using (var hello = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            hello.CancelAfter(8000);
            // X carries this viewer's level (37) and Code the required protocol marker (26), which
            // the reply must echo.
            await transport.Send(new("sessionHello", Id: viewerId, Text: operatorName, X: 37, Code: 26, Down: true), hello.Token);
            var first = await transport.Receive(hello.Token);
            if (first?.Type != "sessionHello" || first.Code != 26) throw new IOException("Actualiza ambos equipos a SyriVan 2.6 para usar pestañas con pausa.");
            // Features follow the remote level: 34 or higher allows quality changes, 35 Unicode
            // keyboard input, 37 continuation. For example, level 35 gets Unicode but no
            // continuation.
            supportsImageQuality = first.X >= 34;
            supportsContinuation = first.X >= 37;
            View.SupportsUnicode = first.X >= 35;
            if (!View.SupportsUnicode) status("Teclado local: actualiza el equipo remoto a 2.8.10. Se usa el modo anterior.");
            if (!supportsImageQuality) status("Para ajustar la calidad, actualiza el equipo remoto a 2.8.4.");
            var remoteName = string.IsNullOrWhiteSpace(first.Text) ? Id : first.Text;
            Stage = "Actualizar nombre de pestaña";
            // The tab may have been closed or removed while awaiting; this turns that case into
            // cancellation or an error before the page is touched.
            if (disposed || Page.IsDisposed) throw new OperationCanceledException(ct);
            var tabControl = Page.Parent as TabControl;
            if (tabControl == null || !tabControl.TabPages.Contains(Page)) throw new IOException("La pestaña de la conexión ya no está disponible.");
            // Reading Handle makes sure the TabControl's window handle exists before the tab text
            // changes.
            _ = tabControl.Handle;
            // Tab titles are cut to 80 characters.
            Page.Text = remoteName[..Math.Min(remoteName.Length, 80)];
            Page.ToolTipText = ClientIdentity.Format(Id);
            // At level 37 or higher the remote must send a resumeGrant right after the hello; any
            // other message fails the connection.
            if (first.X >= 37)
            {
                var grant = await transport.Receive(hello.Token);
                if (grant?.Type != "resumeGrant") throw new IOException("El equipo no confirmó la continuación de sesión.");
                // Size carries UTC ticks and must lie in DateTime's range. A grant missing an id
                // or text, or with a bad time, is ignored, not rejected.
                if (grant.Id != null && grant.Text != null && grant.Size > 0 && grant.Size <= DateTime.MaxValue.Ticks)
                {
                    // Kind: Down means "emergency", Code 1 "unattended", anything else "random".
                    var parsed = new ResumeGrant(grant.Id, grant.Text, Id, viewerId,
                        ResumeGrant.ProfileScope(settings), new DateTime(grant.Size, DateTimeKind.Utc),
                        grant.Down ? "emergency" : grant.Code == 1 ? "unattended" : "random");
                    if (!parsed.Valid(Id, viewerId, parsed.Scope, DateTime.UtcNow))
                        throw new IOException("Autorización de continuación inválida o caducada.");
                    Continuation = parsed;
                    issued?.Invoke(parsed);
                }
            }
        }
        // Data stays paused until Select makes this session visible.
        transport.PauseData(true);
        Stage = "Preparar archivos y portapapeles";
        // Progress updates are marshalled to the UI thread. InvalidOperationException, thrown when
        // the view has no usable handle, is swallowed.
        files = new(transport, Path.Combine(IdentityStore.Root, "Received22"), progress =>
        {
            if (!View.IsDisposed) try { View.BeginInvoke(() => { if (!View.IsDisposed) View.UpdateProgress(progress); }); } catch (InvalidOperationException) { }
        }, ct);
        clipboard = new(files, status) { Enabled = false };
        // Input is sent only while the view is selected. The second callback disposes the
        // transport, which ends the receive loop.
        input = new(async (packet, token) => { if (View.SessionSelected) await transport.Send(packet, token); }, () => transport.Dispose(), ct);
        // Direct frames are queued only while selected; frames that arrive unselected are dropped,
        // not buffered.
        direct.Start(packet => { if (View.SessionSelected) View.QueueFrame(packet); }, _ => { }, ct);
        Stage = "Notificar conexión lista";
        WasConnected = true;
        Ready = true;
        connected(Page.Text);
        Stage = "Recibir imágenes y archivos";
        // Runs next to the loop and is awaited in the finally block after the transport is closed.
        var heartbeat = Heartbeat(transport, ct);
        try
        {
            await Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    // Frames arriving through the relay are reported to DirectImages before the
                    // selected check, so relay traffic is counted even for a hidden tab.
                    var p = await transport.ReceiveSession(ct).ConfigureAwait(false);
                    // A null packet means the remote closed the stream; it ends Run with an error,
                    // not a normal end.
                    if (p == null) throw new IOException("El equipo remoto cerró la conexión. Vuelve a conectar; si persiste, revisa connection-errors.log en el equipo remoto.");
                    // Only an explicit "end" message sets EndedNormally.
                    if (p.Type == "end") { EndedNormally = true; break; }
                    if (p.Type == "maintenance")
                    {
                        // The session stays open; only the reason and the status text change.
                        InterruptionReason = p.Text is "update" or "windows" ? p.Text! : "interrupted";
                        status(InterruptionReason == "update" ? "El equipo remoto va a actualizar SyriVan. Se avisará cuando vuelva a estar disponible." : "Windows está cerrando la sesión o reiniciándose. Se avisará cuando el equipo vuelva a estar disponible.");
                    }
                    else if (p.Type == "ping") continue;
                    else if (p.Type == "captureState")
                    {
                        var paused = p.Down;
                        status(paused ? "El equipo remoto está esperando a Windows; la sesión sigue conectada." : "La captura remota se ha restablecido.");
                        if (!View.IsDisposed) try { View.BeginInvoke(() => { if (!View.IsDisposed) View.SetCapturePaused(paused); }); } catch (InvalidOperationException) { }
                    }
                    else if (p.Type == "sessionStateAck")
                    {
                        // A stale acknowledgement, for example Size 3 while stateNumber is already
                        // 4, is ignored.
                        if (p.Size == Interlocked.Read(ref stateNumber)) stateAck?.TrySetResult(true);
                    }
                    else if (p.Type == "frame") { direct.RelayFrameReceived(); if (View.SessionSelected) View.QueueFrame(p); }
                    else if (!await files.Handle(p).ConfigureAwait(false)) throw new IOException("Mensaje de sesión incompatible.");
                }
            }, ct);
        }
        finally
        {
            // Cancelling stop first makes the heartbeat exit without disposing the transport a
            // second time on its own path.
            Ready = false;
            stop.Cancel();
            files?.Dispose();
            clipboard?.Dispose();
            transport.Dispose();
            await heartbeat;
        }
    }
    /// <summary>
    /// Sends a ping every second. A send failure not caused by cancellation disposes the transport,
    /// which makes the receive loop fail.
    /// </summary>
    private static async Task Heartbeat(Wire transport, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await transport.Send(new("ping"), ct);
                await Task.Delay(1000, ct);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (!ct.IsCancellationRequested) transport.Dispose();
        }
    }
    /// <summary>
    /// Changes visibility through a handshake: hide locally, send a numbered sessionState, wait for
    /// its acknowledgement, then show. Requests are ignored before Run is ready or after Dispose.
    /// </summary>
    public async Task Select(bool selected)
    {
        if (!Ready || disposed) return;
        selected = selected && focusWanted;
        // With no change, the local view, data pause and clipboard are just re-applied to match
        // the current state.
        if (Selected == selected)
        {
            var visible = selected && focusWanted;
            View.SetSelected(visible);
            wire!.PauseData(!visible);
            if (clipboard != null) clipboard.Enabled = visible;
            return;
        }
        // Everything is hidden and paused before the remote is told, so nothing is shown while the
        // request is pending.
        Selected = false;
        View.SetSelected(false);
        if (clipboard != null) clipboard.Enabled = false;
        wire!.PauseData(true);
        // RunContinuationsAsynchronously keeps this method's continuation off the receive loop's
        // thread when the loop completes the ack.
        stateAck = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Each request gets a new number. Example: stateNumber 3 becomes 4, and only an ack with
        // Size 4 completes this wait.
        var state = Interlocked.Increment(ref stateNumber);
        try
        {
            // The request carries the view size, current quality, the wanted selection and the
            // sequence number.
            await wire.Send(new("sessionState", X: View.ClientSize.Width, Y: View.ClientSize.Height, Code: imageQuality, Down: selected, Size: state), stop.Token);
            // No matching ack within 5 seconds throws, and the catch below ends the session.
            await stateAck.Task.WaitAsync(TimeSpan.FromSeconds(5), stop.Token);
            if (disposed) return;
            Selected = selected;
            // Focus may have been lost during the wait; the selection is then undone with a second
            // handshake.
            if (selected && !focusWanted) { await Select(false); return; }
            var visibleFinal = selected && focusWanted;
            View.SetSelected(visibleFinal);
            wire.PauseData(!visibleFinal);
            if (clipboard != null) clipboard.Enabled = visibleFinal;
        }
        catch
        {
            // Any failure, including a timeout, disposes the whole session before rethrowing.
            Dispose();
            throw;
        }
    }
    /// <summary>
    /// Marks the close as user-initiated before telling the remote, so UserClosed is set even if
    /// the send is skipped or fails.
    /// </summary>
    public async Task EndByUser()
    {
        UserClosed = true;
        await Notify("end");
    }
    /// <summary>
    /// Best effort: skipped when not ready, and "operatorMaintenance" is skipped when the remote
    /// lacks continuation. Send errors are swallowed.
    /// </summary>
    public async Task Notify(string type, string? reason = null)
    {
        if (!Ready || disposed || wire == null || type == "operatorMaintenance" && !supportsContinuation) return;
        // Each notification may block for at most 1.5 seconds.
        using var timeout = new CancellationTokenSource(1500);
        try { await wire.Send(new(type, Text: reason), timeout.Token); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }
    /// <summary>
    /// A second call does nothing. Cancelling stop first lets the running Run and Select exit
    /// before their resources are disposed.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Selected = false;
        Ready = false;
        stop.Cancel();
        wire?.Dispose();
        direct?.Dispose();
        input?.Dispose();
        files?.Dispose();
        clipboard?.Dispose();
        View.SetSelected(false);
        View.Close();
        View.Dispose();
    }
}

/// <summary>
/// COM data object that presents an offer as virtual files: a descriptor in global memory, one
/// lazily filled stream per file entry, and a drop-effect value.
/// </summary>
[ComVisible(true), ClassInterface(ClassInterfaceType.None)]
public sealed class VirtualFiles : System.Runtime.InteropServices.ComTypes.IDataObject
{
    /// <summary>
    /// Format ids are registered by name once per process and kept as 16-bit values to match
    /// FORMATETC.cfFormat.
    /// </summary>
    public static readonly short Descriptor = (short)RegisterClipboardFormat("FileGroupDescriptorW");
    public static readonly short Contents = (short)RegisterClipboardFormat("FileContents");
    private static readonly short DropEffect = (short)RegisterClipboardFormat("Preferred DropEffect");
    /// <summary>
    /// paths has one entry per offer entry, in the same order, so a FORMATETC lindex indexes both.
    /// </summary>
    private readonly FileOffer offer; private readonly DeferredFilePath[] paths;
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterClipboardFormat(string name);
    [DllImport("kernel32.dll")] static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] static extern nint GlobalLock(nint memory); [DllImport("kernel32.dll")] static extern bool GlobalUnlock(nint memory); [DllImport("kernel32.dll")] static extern nint GlobalFree(nint memory);
    [DllImport("ole32.dll")] static extern void ReleaseStgMedium(ref STGMEDIUM medium);
    public VirtualFiles(FileOffer offer, DeferredFiles engine)
    {
        this.offer = offer;
        // Nothing is fetched here; each path calls engine.Fetch for its index only when asked.
        paths = [.. Enumerable.Range(0, offer.Entries.Length).Select(i => new DeferredFilePath(() => engine.Fetch(offer, i)))];
    }
    /// <summary>
    /// lindex -1 is the default, used for formats that are not per entry.
    /// </summary>
    private static FORMATETC Format(short name, TYMED medium, int index = -1) =>
        new() { cfFormat = name, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = index, tymed = medium };
    /// <summary>
    /// Validates through QueryGetData first, so an invalid request fails with that HRESULT before
    /// anything is built.
    /// </summary>
    public void GetData(ref FORMATETC format, out STGMEDIUM medium)
    {
        int status = QueryGetData(ref format);
        if (status != 0) Marshal.ThrowExceptionForHR(status);
        medium = default;
        if (format.cfFormat == Contents)
        {
            // The index is copied into a local so the prefetch callback keeps the value of this
            // request.
            var entry = offer.Entries[format.lindex]; int captured = format.lindex;
            var stream = new DeferredReadStream(paths[captured], entry.Size, () => PrefetchNext(captured));
            medium.tymed = TYMED.TYMED_ISTREAM; medium.unionmember = Marshal.GetComInterfaceForObject(stream, typeof(IStream)); return;
        }
        // The descriptor format gets the built descriptor bytes; the only other format
        // QueryGetData allows here, the drop effect, gets the 32-bit integer 1.
        var bytes = format.cfFormat == Descriptor ? Descriptors() : BitConverter.GetBytes(1);
        var handle = GlobalAlloc(0x42, (nuint)bytes.Length);
        if (handle == 0) throw new OutOfMemoryException();
        var target = GlobalLock(handle);
        // If locking fails the block is freed so it is not lost. After success the handle is
        // handed out in medium for the caller to release.
        if (target == 0) { GlobalFree(handle); throw new OutOfMemoryException(); }
        try { Marshal.Copy(bytes, 0, target, bytes.Length); }
        finally { GlobalUnlock(handle); }
        medium.tymed = TYMED.TYMED_HGLOBAL; medium.unionmember = handle;
    }
    /// <summary>
    /// Starts prefetching the next entry that is not a directory. Example: entries file, folder,
    /// file; reading index 0 prefetches index 2.
    /// </summary>
    private void PrefetchNext(int index)
    {
        for (int i = index + 1; i < paths.Length; i++)
            if (!offer.Entries[i].Directory) { paths[i].Prefetch(); break; }
    }
    /// <summary>
    /// Builds the descriptor as a 32-bit count followed by one fixed-size record per entry, in
    /// offer order.
    /// </summary>
    private byte[] Descriptors()
    {
        using var memory = new MemoryStream(); using (var writer = new BinaryWriter(memory, Encoding.Unicode, true))
        {
            writer.Write(offer.Entries.Length);
            foreach (var item in offer.Entries)
            {
                // Each record holds its flags, an attribute value that depends on Directory, the
                // 64-bit size split into high then low 32-bit halves, and the UTF-16 name
                // zero-padded to 520 bytes.
                writer.Write(0x80004044u); writer.Write(new byte[32]);
                writer.Write(item.Directory ? (uint)0x10 : 0x80); writer.Write(new byte[24]);
                writer.Write((uint)(item.Size >>> 32)); writer.Write((uint)item.Size);
                // Forward slashes become backslashes; the encoded name is assumed to fit the
                // 520-byte field.
                var name = Encoding.Unicode.GetBytes(item.Name.Replace('/', '\\')); writer.Write(name);
                writer.Write(new byte[520 - name.Length]);
            }
            return memory.ToArray();
        }
    }
    /// <summary>
    /// Contents needs a stream medium and an in-range index that is not a directory. The descriptor
    /// and drop effect need global memory. Every other aspect or format is refused with an error
    /// HRESULT.
    /// </summary>
    public int QueryGetData(ref FORMATETC f)
    {
        if (f.dwAspect != DVASPECT.DVASPECT_CONTENT) return unchecked((int)0x8004006B);
        if (f.cfFormat == Contents)
            return (f.tymed & TYMED.TYMED_ISTREAM) == 0 || f.lindex < 0 || f.lindex >= paths.Length || offer.Entries[f.lindex].Directory ? unchecked((int)0x80040064) : 0;
        return (f.cfFormat != Descriptor && f.cfFormat != DropEffect) || (f.tymed & TYMED.TYMED_HGLOBAL) == 0 ? unchecked((int)0x80040064) : 0;
    }
    public IEnumFORMATETC EnumFormatEtc(DATADIR direction)
    {
        if (direction != DATADIR.DATADIR_GET) throw new COMException("No soportado", unchecked((int)0x80004001));
        // Contents is listed once with index 0, although GetData accepts any valid file index.
        return new FormatEnumerator([Format(Descriptor, TYMED.TYMED_HGLOBAL), Format(Contents, TYMED.TYMED_ISTREAM, 0), Format(DropEffect, TYMED.TYMED_HGLOBAL)]);
    }
    public void GetDataHere(ref FORMATETC f, ref STGMEDIUM m) => throw new COMException("No soportado", unchecked((int)0x80004001));
    public int GetCanonicalFormatEtc(ref FORMATETC f, out FORMATETC canonical) { canonical = f; canonical.ptd = default; return 0x00040130; }
    /// <summary>
    /// Incoming data is not stored; the medium is only released when the caller passes ownership.
    /// </summary>
    public void SetData(ref FORMATETC f, ref STGMEDIUM m, bool release) { if (release) ReleaseStgMedium(ref m); }
    public int DAdvise(ref FORMATETC f, ADVF flags, IAdviseSink sink, out int connection) { connection = 0; return unchecked((int)0x80040003); }
    public void DUnadvise(int connection) { }
    public int EnumDAdvise(out IEnumSTATDATA enumerator) { enumerator = null!; return unchecked((int)0x80040003); }
}

/// <summary>
/// Walks a fixed array of formats from a cursor; clones share the array and copy the cursor.
/// </summary>
[ComVisible(true), ClassInterface(ClassInterfaceType.None)]
public sealed class FormatEnumerator : IEnumFORMATETC
{
    private FORMATETC[] items; private int position;
    public FormatEnumerator(FORMATETC[] formats) { items = formats; }
    /// <summary>
    /// Copies up to count items from the cursor and returns 0 only when all were copied. Example: 3
    /// items, cursor at 2, count 2 copies one, reports fetched 1 and returns 1.
    /// </summary>
    public int Next(int count, FORMATETC[] target, int[] fetched)
    {
        int found = 0; while (found < count && position < items.Length) target[found++] = items[position++];
        if (fetched is { Length: > 0 }) fetched[0] = found; return found == count ? 0 : 1;
    }
    /// <summary>
    /// The cursor is clamped at the end; skipping past it returns 1.
    /// </summary>
    public int Skip(int count) { int old = position; position = Math.Min(items.Length, position + count); return position - old == count ? 0 : 1; }
    public int Reset() { position = 0; return 0; }
    public void Clone(out IEnumFORMATETC clone) { clone = new FormatEnumerator(items) { position = position }; }
}

[ComVisible(true), ClassInterface(ClassInterfaceType.None)]
public sealed partial class DeferredReadStream : IStream
{
    /// <summary>
    /// Supplies the file on demand; several streams and clones may share the same path.
    /// </summary>
    private readonly DeferredFilePath path;
    /// <summary>
    /// Called by the stream to start fetching the next entry; may be null.
    /// </summary>
    private readonly Action? prefetch;
    /// <summary>
    /// Guards position, which clones read.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// size comes from the offer entry, not from the fetched file. file is opened later and closed
    /// by the finalizer if still open.
    /// </summary>
    private long size, position; private FileStream? file;
    public DeferredReadStream(DeferredFilePath path, long size, Action? prefetch = null) { this.path = path; this.size = size; this.prefetch = prefetch; }
    ~DeferredReadStream() { file?.Dispose(); }
    /// <summary>
    /// Reports only the type and the size given at construction.
    /// </summary>
    public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG stat, int flags) => stat = new() { type = 2, cbSize = size, grfMode = 0 };
    /// <summary>
    /// The clone shares path, size and prefetch, and starts at the current position.
    /// </summary>
    public void Clone(out IStream copy) { lock (gate) copy = new DeferredReadStream(path, size, prefetch) { position = position }; }
    public void Commit(int flags) { }
    /// <summary>
    /// The stream is read-only: every changing operation throws a COMException.
    /// </summary>
    public void Revert() => throw new COMException("Solo lectura", unchecked((int)0x80030005));
    public void SetSize(long value) => throw new COMException("Solo lectura", unchecked((int)0x80030005));
    public void Write(byte[] buffer, int count, nint written) => throw new COMException("Solo lectura", unchecked((int)0x80030005));
    public void LockRegion(long offset, long count, int type) => throw new COMException("No soportado", unchecked((int)0x80030001));
    public void UnlockRegion(long offset, long count, int type) => throw new COMException("No soportado", unchecked((int)0x80030001));
}
