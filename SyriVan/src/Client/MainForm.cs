using SyriVan.Shared;

namespace SyriVan.Client;

/// <summary>
/// The program's window: this PC's ID, password and availability (host), connections to other PCs
/// in tabs (viewer), the recent computers, access keys, continuation, updates and start with Windows.
/// </summary>
public sealed class MainForm : Form
{
    readonly CancellationTokenSource stop = new();
    readonly bool tray;
    /// <summary>
    /// A new password is generated each time the form is created and shown on the home tab.
    /// </summary>
    readonly string id = IdentityStore.Id, password = ClientIdentity.NewPassword();
    readonly UserPreferences preferences = UserPreferences.Load();
    readonly ResumeStore resume = ResumeStore.Open();
    readonly RelayProfile? profile;
    readonly List<ViewerSession> sessions = [];
    readonly TabControl tabs = new() { Dock = DockStyle.Fill, DrawMode = TabDrawMode.OwnerDrawFixed };
    readonly PictureBox indicatorIcon = new() { Size = new(24, 24), Margin = new(0, 4, 6, 0) };
    readonly Label indicatorText = new() { AutoSize = true, Margin = new(0, 8, 0, 0), Font = new("Segoe UI", 10) };
    readonly TextBox remoteId = new() { Width = 260, Font = new("Segoe UI", 12), AccessibleName = "ID del equipo remoto" };
    readonly TextBox remotePassword = new() { Width = 260, Font = new("Segoe UI", 12), UseSystemPasswordChar = true, AccessibleName = "Contraseña del equipo remoto" };
    readonly CheckBox remember = new() { Text = "Recordar clave", AutoSize = true };
    readonly CheckBox emergency = new() { Text = "Usar clave de emergencia", AutoSize = true };
    readonly ToolStripStatusLabel status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    readonly ToolStripMenuItem localKeyboard = new("Usar distribución de teclado local") { CheckOnClick = true };
    readonly RecentPane recent;
    readonly NotifyIcon notify = new() { Text = "SyriVan" };
    /// <summary>
    /// Ticks every 3 s. Every tenth tick, that is every 30 s, also refreshes availability and
    /// states.
    /// </summary>
    readonly System.Windows.Forms.Timer refresh = new() { Interval = 3000 };
    readonly UpdateCoordinator updates;
    RemoteDesktopSession? host;
    bool presence, confirmed, available, hostActive, exiting;
    /// <summary>
    /// pending counts connections started but not yet connected, and it drives the indicator. ticks
    /// counts refresh ticks.
    /// </summary>
    int pending, ticks;

    public MainForm(bool tray)
    {
        this.tray = tray;
        Text = "SyriVan"; ClientSize = new(1040, 640); StartPosition = FormStartPosition.CenterScreen; Font = new("Segoe UI", 9);
        // A missing or unreadable profile leaves profile null. The host is then never started and
        // Connect refuses to run.
        try { profile = ClientProfile.Load(); } catch (Exception ex) { status.Text = ex.Message; }
        recent = new(preferences);
        // Before an update, the connected viewer is warned through the host, if there is one.
        updates = new(this, () => preferences, reason => host?.Maintenance(reason) ?? Task.CompletedTask, SetStatus);
        var home = new TabPage("Inicio") { BackColor = Color.White };
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new(24), AutoScroll = true };
        Label Title(string text) => new() { Text = text, AutoSize = true, Font = new("Segoe UI", 13, FontStyle.Bold), ForeColor = Color.FromArgb(28, 47, 77), Margin = new(0, 14, 0, 6) };
        Label Line(string text, float size = 10, FontStyle style = FontStyle.Regular) => new() { Text = text, AutoSize = true, Font = new("Segoe UI", size, style) };
        var indicator = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new(0, 10, 0, 0) };
        indicator.Controls.AddRange([indicatorIcon, indicatorText]);
        var connect = new Button { Text = "Conectar", Width = 140, Height = 34, Margin = new(0, 10, 0, 0) };
        connect.Click += (_, _) => Connect(remoteId.Text, remotePassword.Text, emergency.Checked, remember.Checked);
        remotePassword.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; connect.PerformClick(); } };
        panel.Controls.AddRange([Title("Permitir el acceso a este equipo"), Line("Tu ID"), Line(ClientIdentity.Format(id), 20, FontStyle.Bold),
            Line("Contraseña"), Line(password, 16, FontStyle.Bold), indicator,
            Title("Controlar un equipo remoto"), Line("ID del equipo remoto"), remoteId, Line("Contraseña"), remotePassword, remember, emergency, connect]);
        home.Controls.Add(panel); home.Controls.Add(recent);
        tabs.TabPages.Add(home);
        tabs.DrawItem += DrawTab;
        tabs.SelectedIndexChanged += (_, _) => SelectTabs();
        // Index 0 is the home tab, which has no session, so the search starts at 1.
        tabs.MouseUp += (_, e) => { if (e.Button == MouseButtons.Middle) for (var i = 1; i < tabs.TabCount; i++) if (tabs.GetTabRect(i).Contains(e.Location)) CloseTab(sessions.First(x => x.Page == tabs.TabPages[i])); };
        recent.SelectedComputer += computer => remoteId.Text = ClientIdentity.Format(computer.Id);
        // A saved password wins over the typed one, and the key is remembered again only when one
        // was saved.
        recent.ConnectComputer += computer => Connect(computer.Id, computer.SavedPassword ?? remotePassword.Text, computer.SavedEmergency, computer.SavedPassword is not null);
        recent.HistoryChanged += () => _ = RefreshStates();
        var menu = new MenuStrip();
        var session = new ToolStripMenuItem("Sesión");
        session.DropDownItems.Add(new ToolStripMenuItem("Cerrar pestaña", null, (_, _) => { if (Selected() is { } current) CloseTab(current); }, Keys.Control | Keys.W));
        session.DropDownItems.Add(localKeyboard);
        // Open sessions switch here. New sessions take the setting when they are created.
        localKeyboard.CheckedChanged += (_, _) => { foreach (var s in sessions) s.View.UseLocalKeyboard = localKeyboard.Checked; };
        var quality = new ToolStripMenuItem("Calidad de imagen");
        foreach (var value in new[] { 50, 70, 85, 92, 100 })
        {
            var item = new ToolStripMenuItem(value + " %") { Checked = preferences.ImageQuality == value, Tag = value };
            item.Click += async (_, _) =>
            {
                preferences.ImageQuality = value; Save();
                foreach (ToolStripMenuItem other in quality.DropDownItems) other.Checked = other == item;
                // The list is copied because sessions can end during the await. A session that
                // fails is skipped so the others still get the new value.
                foreach (var s in sessions.ToArray()) try { await s.SetImageQuality(value); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
            };
            quality.DropDownItems.Add(item);
        }
        session.DropDownItems.Add(quality);
        var options = new ToolStripMenuItem("Opciones");
        options.DropDownItems.Add("Claves de acceso…", null, (_, _) => EditKeys());
        options.DropDownItems.Add("Color de la pestaña activa…", null, (_, _) => PickColor(true));
        options.DropDownItems.Add("Color de las pestañas inactivas…", null, (_, _) => PickColor(false));
        var startup = new ToolStripMenuItem("Iniciar con Windows");
        try { startup.Checked = WindowsStartup.Enabled; } catch (Exception ex) when (ex is not OutOfMemoryException) { }
        startup.Click += (_, _) =>
        {
            try { WindowsStartup.SetEnabled(!startup.Checked); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { SetStatus("No se pudo cambiar el inicio con Windows: " + ex.Message); }
            // The setting is read back after the change, so the check mark shows the real state
            // even when setting it failed.
            try { startup.Checked = WindowsStartup.Enabled; } catch (Exception ex) when (ex is not OutOfMemoryException) { }
        };
        options.DropDownItems.Add(startup);
        options.DropDownItems.Add("Buscar actualizaciones…", null, async (_, _) => await updates.Check());
        options.DropDownItems.Add("Dirección de actualizaciones…", null, (_, _) => updates.EditManifestUrl());
        menu.Items.AddRange([session, options]);
        var strip = new StatusStrip();
        strip.Items.Add(status);
        Controls.Add(tabs); Controls.Add(menu); Controls.Add(strip); MainMenuStrip = menu;
        notify.Icon = Icon;
        notify.ContextMenuStrip = new();
        notify.ContextMenuStrip.Items.Add("Abrir SyriVan", null, (_, _) => RequestConnectionWindow());
        notify.ContextMenuStrip.Items.Add("Salir", null, (_, _) => { exiting = true; Close(); });
        notify.DoubleClick += (_, _) => RequestConnectionWindow();
        notify.Visible = true;
        refresh.Tick += (_, _) => Tick();
        Activated += (_, _) => { foreach (var s in sessions) s.SetFocusWanted(true); SelectTabs(); };
        Deactivate += (_, _) => { foreach (var s in sessions) s.SetFocusWanted(false); };
        // Task.Run keeps Maintenance off the blocked UI context, so the wait cannot deadlock.
        // Windows gets at most 1.5 s of delay.
        Microsoft.Win32.SystemEvents.SessionEnding += (_, _) => Task.Run(() => host?.Maintenance("windows") ?? Task.CompletedTask).Wait(1500);
        if (tray) { WindowState = FormWindowState.Minimized; ShowInTaskbar = false; }
        ShowIndicator();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The handle can be created more than once, and this guard keeps a single host. Without a
        // profile there is nothing to host.
        if (profile is null || host is not null) return;
        var scope = ResumeGrant.ProfileScope(profile);
        // Stored continuations are recovered before the host exists and can use them.
        resume.Recover(id, scope, DateTime.UtcNow);
        // Credentials are read on each login, so keys changed in EditKeys apply without restarting
        // the host.
        host = new(profile, id, () => new AccessCredentials(password, preferences.UnattendedPassword, preferences.EmergencyPassword), resume,
            SynchronizationContext.Current!, active => Ui(() => { hostActive = active; ShowIndicator(); }));
        host.Start();
        _ = RelayDirectory.Presence(profile, id, stop.Token, value => Ui(() => { presence = value; ShowIndicator(); _ = CheckAvailable(); }));
        refresh.Start();
        _ = RefreshStates();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Started hidden in the notification area; the listener for later launches is running now.
        if (tray) Hide();
    }

    /// <summary>Called from the activation listener's thread when another launch asks for the window.</summary>
    public void RequestConnectionWindow() => Ui(() =>
    {
        ShowInTaskbar = true; Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    });

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing the window keeps the PC reachable from the notification area until "Salir".
        if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        stop.Cancel(); refresh.Stop(); notify.Visible = false;
        // Each session gets up to 1.5 s to tell its host it ended. Task.Run avoids waiting on the
        // UI context from the UI thread.
        foreach (var s in sessions.ToArray()) { Task.Run(s.EndByUser).Wait(1500); s.Dispose(); }
        host?.Dispose();
        base.OnFormClosed(e);
    }

    void Ui(Action action)
    {
        // Calls from background threads before the handle exists or after disposal are dropped.
        // BeginInvoke can still throw while the form is tearing down.
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(action); } catch (InvalidOperationException) { }
    }

    void SetStatus(string text) => Ui(() => status.Text = text);

    void Save()
    {
        try { preferences.Save(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SetStatus("No se pudieron guardar las preferencias: " + ex.Message); }
    }

    void ShowIndicator()
    {
        var state = AvailabilityDisplay.Resolve(hostActive, pending > 0, confirmed, available, presence);
        var color = state.Color switch { IndicatorTone.Green => Color.ForestGreen, IndicatorTone.Red => Color.Firebrick, _ => Color.Gray };
        // The old bitmap is disposed only after it is replaced, so the PictureBox never holds a
        // disposed image.
        var old = indicatorIcon.Image;
        indicatorIcon.Image = ComputerIndicator.IconBitmap(color, 24);
        old?.Dispose();
        indicatorText.Text = state.Text; indicatorText.ForeColor = color;
        // NotifyIcon.Text has a length limit. The 10-character prefix plus at most 50 characters
        // keeps it at 60.
        notify.Text = "SyriVan · " + state.Text[..Math.Min(state.Text.Length, 50)];
    }

    async Task CheckAvailable()
    {
        if (profile is null) return;
        // A failed query marks availability unconfirmed instead of keeping a stale answer.
        try { available = await RelayDirectory.Available(profile, id, stop.Token); confirmed = true; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { confirmed = false; }
        ShowIndicator();
    }

    async Task RefreshStates()
    {
        if (profile is null) return;
        try
        {
            var (states, legacy) = await RelayDirectory.Query(profile, preferences.Recent.Select(x => x.Id).ToArray(), stop.Token);
            recent.SetStates(states, legacy);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    /// <summary>Every 3 s: continuation retries; every 30 s: availability and the recent list's states.</summary>
    async void Tick()
    {
        // The first refresh from the timer comes on tick 10, 30 s after start.
        if (++ticks % 10 == 0) { _ = CheckAvailable(); _ = RefreshStates(); }
        if (profile is null) return;
        var scope = ResumeGrant.ProfileScope(profile);
        foreach (var waiting in resume.Pending(id, scope, DateTime.UtcNow))
        {
            var grant = waiting.Grant!;
            var connected = sessions.Any(x => x.Id == grant.Host);
            // A host with an open tab, or one still inside its back-off, is skipped.
            if (connected || waiting.RetryAfterUtc > DateTime.UtcNow) continue;
            bool online;
            try { online = await RelayDirectory.Available(profile, grant.Host, stop.Token); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { online = false; }
            // The session list is checked again because a tab for this host may have opened during
            // the await.
            if (waiting.CanOffer(id, scope, DateTime.UtcNow, online, sessions.Any(x => x.Id == grant.Host)))
                Connect(grant.Host, "", grant.Mode == "emergency", false, waiting);
            else resume.RetryLater(grant.Host);
        }
    }

    ViewerSession? Selected() => sessions.FirstOrDefault(x => x.Page == tabs.SelectedTab);

    /// <summary>
    /// Each session's error goes to the status bar without stopping the rest of the loop.
    /// </summary>
    async void SelectTabs()
    {
        recent.SetActive(Selected()?.Id);
        tabs.Invalidate();
        foreach (var s in sessions.ToArray())
            try { await s.Select(s.Page == tabs.SelectedTab); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { SetStatus(s.Page.Text + ": " + ex.Message); }
    }

    async void Connect(string remote, string key, bool useEmergency, bool rememberKey, ResumeWaiting? continuation = null)
    {
        // Normalising first lets separators in a typed ID pass validation.
        remote = ClientIdentity.Normalize(remote);
        if (profile is null) { SetStatus("Falta el perfil del servidor."); return; }
        if (!ClientIdentity.ValidId(remote)) { SetStatus("Escribe el ID de 9 dígitos del equipo remoto."); return; }
        if (continuation is null && key.Length == 0) { SetStatus("Escribe la contraseña del equipo remoto."); return; }
        var name = continuation?.Name ?? preferences.Recent.FirstOrDefault(x => x.Id == remote)?.Name ?? "";
        // The session is declared first so the status callback can read its tab text. Before the
        // assignment, the bare ID is used instead.
        ViewerSession? session = null;
        session = new(remote, name, Icon, text => SetStatus((session?.Page.Text ?? remote) + ": " + text), preferences.ImageQuality, preferences.OperatorName);
        session.View.UseLocalKeyboard = localKeyboard.Checked;
        // Mono's Windows Forms without a window manager reports no active form, only the focus in it.
        session.SetFocusWanted(ActiveForm == this || ContainsFocus);
        sessions.Add(session);
        tabs.TabPages.Add(session.Page);
        tabs.SelectedTab = session.Page;
        // This is undone by the connected callback, or by the finally block when the connection
        // never happened.
        pending++; ShowIndicator();
        SetStatus(ClientIdentity.Format(remote) + ": conectando…");
        try
        {
            await session.Run(profile, key, useEmergency, remoteName =>
            {
                // The finally block decrements only when WasConnected is false, so it must be true
                // once this callback has run.
                pending--; ShowIndicator();
                SetStatus(remoteName + ": conectado.");
                // A continuation leaves the recent list and the saved key alone.
                if (continuation is null) { preferences.Connected(remote, remoteName, key, rememberKey, useEmergency); recent.Reload(); }
                SelectTabs();
            }, id, continuation?.Grant, grant => resume.Track(grant, session.Page.Text));
            SetStatus(session.Page.Text + ": sesión terminada.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (continuation is not null)
                if (ex is UnauthorizedAccessException) resume.RemoveViewer(remote); else resume.RetryLater(remote);
            if (!session.UserClosed) SetStatus($"{session.Page.Text}: {session.Stage}: {ex.Message}");
        }
        finally
        {
            if (!session.WasConnected) { pending--; ShowIndicator(); }
            // Closing a tab drops its continuation. Only an interruption for "update" or "windows"
            // keeps it waiting.
            if (session.UserClosed) resume.RemoveViewer(remote);
            else if (session.InterruptionReason is "update" or "windows" && session.Continuation is not null)
            {
                resume.Waiting(remote, session.InterruptionReason);
                SetStatus(session.Page.Text + ": esperando a que el equipo remoto vuelva…");
            }
            sessions.Remove(session);
            // Once the form is disposed, the tab is not removed.
            if (!IsDisposed) tabs.TabPages.Remove(session.Page);
            session.Dispose();
            SelectTabs();
        }
    }

    async void CloseTab(ViewerSession session)
    {
        // The tab and list entry are removed by Connect's finally block when Run returns.
        await session.EndByUser();
        session.Dispose();
    }

    void EditKeys()
    {
        using var form = new SettingsForm(preferences.UnattendedPassword, preferences.EmergencyPassword);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        preferences.UnattendedPassword = form.UnattendedPassword;
        preferences.EmergencyPassword = form.EmergencyPassword;
        Save();
        // A cleared key is passed on as an empty string.
        resume.UpdateHostCredentials(form.UnattendedPassword ?? "", form.EmergencyPassword ?? "");
        SetStatus("Claves de acceso guardadas.");
    }

    void PickColor(bool selected)
    {
        using var dialog = new ColorDialog { Color = TabColors.Parse(selected ? preferences.SelectedTabColor : preferences.IdleTabColor, selected ? TabColors.DefaultSelected : TabColors.DefaultIdle) };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (selected) preferences.SelectedTabColor = TabColors.Format(dialog.Color); else preferences.IdleTabColor = TabColors.Format(dialog.Color);
        Save(); tabs.Invalidate();
    }

    void DrawTab(object? sender, DrawItemEventArgs e)
    {
        var selected = e.Index == tabs.SelectedIndex;
        var back = TabColors.Parse(selected ? preferences.SelectedTabColor : preferences.IdleTabColor, selected ? TabColors.DefaultSelected : TabColors.DefaultIdle);
        using var brush = new SolidBrush(back);
        e.Graphics.FillRectangle(brush, e.Bounds);
        // Text colour is black or white, chosen by Foreground for contrast with the tab colour.
        TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, Font, e.Bounds, TabColors.Foreground(back), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
