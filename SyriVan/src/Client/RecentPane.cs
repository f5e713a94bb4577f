using SyriVan.Shared;
namespace SyriVan.Client;

/// <summary>
/// Recent computers list with search, presence state, rename and context actions; the list item's
/// Tag always holds its RecentComputer.
/// </summary>
public sealed class RecentPane : UserControl
{
    private readonly UserPreferences settings;
    public event Action? HistoryChanged;
    public event Action<RecentComputer>? SelectedComputer, ConnectComputer;
    private string? activeId;
    /// <summary>
    /// Reapplies the last known states so the active computer is shown as connected at once.
    /// </summary>
    public void SetActive(string? id) { activeId = id; SetStates(lastStates, lastLegacy); }
    private Dictionary<string, string>? lastStates;
    private bool lastLegacy, reloading;
    private readonly ListView list;
    private readonly TextBox search;
    private readonly Label empty;
    private readonly Label note;
    internal TextBox SearchInput => search;
    internal ListView RecentList => list;
    internal RecentComputer[] VisibleComputers => list.Items.Cast<ListViewItem>().Select(x => (RecentComputer)x.Tag!).ToArray();
    public RecentPane(UserPreferences settings)
    {
        this.settings = settings; Width = 420; Dock = DockStyle.Right; Padding = new(10); BackColor = Color.White;
        list = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false,
            LabelEdit = true, HideSelection = false, BorderStyle = BorderStyle.None, BackColor = Color.White,
            ForeColor = Color.FromArgb(28, 47, 77), Font = new("Segoe UI", 10), ShowItemToolTips = true };
        search = new() { Dock = DockStyle.Fill, Font = new("Segoe UI", 10), AccessibleName = "Buscar equipo por nombre o ID" };
        var searchLayout = new TableLayoutPanel { Dock = DockStyle.Top, Height = 58, ColumnCount = 2, RowCount = 2,
            Padding = new(0, 0, 0, 8), Margin = Padding.Empty };
        searchLayout.ColumnStyles.Add(new(SizeType.Percent, 100));
        searchLayout.ColumnStyles.Add(new(SizeType.Absolute, 32));
        searchLayout.RowStyles.Add(new(SizeType.Absolute, 20));
        searchLayout.RowStyles.Add(new(SizeType.Percent, 100));
        var searchLabel = new Label { Text = "Buscar por nombre o ID", Dock = DockStyle.Fill,
            ForeColor = Color.FromArgb(100, 116, 139), Font = new("Segoe UI", 9), Margin = Padding.Empty };
        searchLayout.Controls.Add(searchLabel, 0, 0); searchLayout.SetColumnSpan(searchLabel, 2);
        search.Margin = Padding.Empty; searchLayout.Controls.Add(search, 0, 1);
        var clear = new Button { Text = "×", Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat,
            Margin = new(4, 0, 0, 0), AccessibleName = "Limpiar búsqueda", Cursor = Cursors.Hand };
        clear.FlatAppearance.BorderSize = 0;
        clear.Click += (_, _) => { search.Clear(); search.Focus(); };
        searchLayout.Controls.Add(clear, 1, 1);
        empty = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(100, 116, 139), BackColor = Color.FromArgb(246, 249, 253) };
        note = new() { Dock = DockStyle.Bottom, Height = 42, Font = new("Segoe UI", 9),
            ForeColor = Color.FromArgb(100, 116, 139), Padding = new(0, 3, 0, 0) };
        Controls.Add(list); Controls.Add(empty); Controls.Add(note); Controls.Add(searchLayout);
        Controls.Add(new Label { Text = "Equipos recientes", ForeColor = Color.FromArgb(28, 47, 77),
            Dock = DockStyle.Top, Height = 28, Font = new("Segoe UI", 12, FontStyle.Bold) });
        list.Columns.Add("Nombre", 150); list.Columns.Add("ID", 110); list.Columns.Add("Estado", 120);
        // Widths are scaled by DPI from a 96-DPI base; the name column takes the rest but never
        // drops below 80 logical pixels.
        list.SizeChanged += (_, _) => { if (list.Columns.Count == 3) {
            using var graphics = list.CreateGraphics(); int dpi = (int)graphics.DpiX;
            list.Columns[1].Width = 106 * dpi / 96; list.Columns[2].Width = 132 * dpi / 96;
            list.Columns[0].Width = Math.Max(80 * dpi / 96, list.ClientSize.Width - list.Columns[1].Width - list.Columns[2].Width - 8); } };
        var images = new ImageList { ImageSize = new(28, 28), ColorDepth = ColorDepth.Depth32Bit };
        var originals = new List<Bitmap>();
        foreach (Color c in new[] { Color.Gray, Color.Firebrick, Color.ForestGreen }) {
            var bitmap = ComputerIndicator.IconBitmap(c, 28); originals.Add(bitmap); images.Images.Add(bitmap); }
        // The ImageList does not own the source bitmaps, so both are disposed with the control.
        list.SmallImageList = images; Disposed += (_, _) => { images.Dispose(); foreach (var image in originals) image.Dispose(); };
        search.TextChanged += (_, _) => ApplyFilter();
        search.KeyDown += (_, e) => {
            if (e.KeyCode == Keys.Escape) { search.Clear(); e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Down && list.Items.Count > 0) { list.Focus(); list.Items[0].Selected = true; list.Items[0].Focused = true; e.SuppressKeyPress = true; } };
        // Item rebuilding raises selection events; the reloading flag keeps them from reaching
        // listeners.
        list.SelectedIndexChanged += (_, _) => { if (!reloading) { var c = Selected(); if (c != null) SelectedComputer?.Invoke(c); } };
        list.DoubleClick += (_, _) => { var c = Selected(); if (c != null) ConnectComputer?.Invoke(c); };
        list.KeyDown += (_, e) => { if (e.KeyCode == Keys.F2 && list.SelectedItems.Count == 1) list.SelectedItems[0].BeginEdit(); };
        list.AfterLabelEdit += (_, e) => {
            // A null label means the edit was cancelled without change.
            if (e.Label == null) return;
            // Empty, blank or over-80-character names are rejected and the old name kept.
            if (e.Item < 0 || e.Item >= list.Items.Count || string.IsNullOrWhiteSpace(e.Label) || e.Label.Length > 80) { e.CancelEdit = true; return; }
            ((RecentComputer)list.Items[e.Item].Tag!).Name = e.Label.Trim(); Save();
            // Refiltering is deferred because rebuilding items inside AfterLabelEdit would
            // interfere with the edit still being completed.
            if (IsHandleCreated) BeginInvoke(() => { if (!IsDisposed && !Disposing) ApplyFilter(); }); };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Cambiar nombre", null, (_, _) => { if (list.SelectedItems.Count == 1) list.SelectedItems[0].BeginEdit(); });
        menu.Items.Add("Olvidar clave guardada", null, (_, _) => { var c = Selected(); if (c != null) { c.SavedPassword = null; Save(); } });
        // Removing reloads the list and raises HistoryChanged; the other actions only save.
        menu.Items.Add("Quitar del historial", null, (_, _) => { var c = Selected(); if (c != null) { settings.Recent.Remove(c); Save(); Reload(); } });
        list.ContextMenuStrip = menu;
        Reload();
    }
    private RecentComputer? Selected() => list.SelectedItems.Count == 1 ? list.SelectedItems[0].Tag as RecentComputer : null;
    /// <summary>
    /// A failed save is reported but the in-memory change is kept.
    /// </summary>
    private void Save() { try { settings.Save(); } catch (Exception ex) { MessageBox.Show(this, "No se pudo guardar el historial: " + ex.Message, "SyriVan"); } }
    public void Reload() { ApplyFilter(); HistoryChanged?.Invoke(); }
    private void ApplyFilter()
    {
        if (IsDisposed || Disposing) return;
        // The selection is restored by ID because all items are recreated.
        string? selectedId = Selected()?.Id; reloading = true; list.BeginUpdate();
        try
        {
            list.Items.Clear();
            foreach (RecentComputer computer in settings.Recent.OrderByDescending(x => x.LastConnected)
                .Where(x => RecentSearch.Matches(x.Name, x.Id, search.Text)))
            {
                var item = new ListViewItem(computer.Name, 0) { Tag = computer,
                    BackColor = list.Items.Count % 2 == 0 ? Color.FromArgb(246, 249, 253) : Color.White };
                item.ToolTipText = computer.LastConnected.ToLocalTime().ToString("g");
                item.SubItems.Add(ClientIdentity.Format(computer.Id));
                item.SubItems.Add("Sin comprobar");
                list.Items.Add(item);
                if (computer.Id == selectedId) item.Selected = true;
            }
            // Distinguishes an empty history from a search with no matches.
            empty.Text = settings.Recent.Count == 0
                ? "Tus conexiones, en un solo lugar\n\nLos equipos aparecerán aquí después\nde tu primera conexión."
                : "No hay equipos que coincidan con tu búsqueda.";
            empty.Visible = list.Items.Count == 0; list.Visible = !empty.Visible;
            SetStates(lastStates, lastLegacy);
        }
        finally { list.EndUpdate(); reloading = false; }
    }
    /// <summary>
    /// Missing states read as unknown; the current session's computer is always shown as connected
    /// regardless of the reported state.
    /// </summary>
    public void SetStates(Dictionary<string, string>? states, bool legacy)
    {
        lastStates = states; lastLegacy = legacy;
        foreach (ListViewItem item in list.Items)
        {
            string id = ((RecentComputer)item.Tag!).Id;
            string state = id == activeId ? "CONNECTED" :
                states != null && states.TryGetValue(id, out string? actual) ? actual : "UNKNOWN";
            item.ImageIndex = state is "ONLINE" or "BUSY"
                or "CONNECTED" ? 2 : state == "OFFLINE" ? 1 : 0;
            item.SubItems[2].Text = state switch {
                "CONNECTED" => "Conectado contigo", "ONLINE" => "En línea",
                "BUSY" => "En línea · ocupado",
                "OFFLINE" => legacy ? "No disponible" : "Desconectado", _ => "Sin comprobar" };
        }
        // Old relays only report availability, so a busy computer may show as offline; the note
        // explains this.
        note.Text = legacy
            ? "Relay antiguo: el estado indica disponibilidad; un equipo ocupado puede aparecer rojo. Actualiza a RelayServer 5.6 para presencia real."
            : "Doble clic para conectar. F2 para cambiar el nombre.\nGris: sin comprobar; rojo: desconectado; verde: en línea.";
    }
}
