/*
 * Runs the main window's update commands and resolves which executable path the app reports. Check
 * reads the manifest address from the preferences, fetches an UpdateManifest and compares
 * versions. If the user agrees, it downloads, awaits the viewer warning and launches the new file,
 * and the application exits only if that launch returns normally. EditManifestUrl lets the user
 * change that address, checks it and saves it back through the same preferences delegate. The busy
 * flag is the only state shared between calls.
 */
namespace SyriVan.Client;

internal static class AppLocation
{
    /// <summary>
    /// An explicit launcher path wins, then SyriVan.exe in the launcher directory, and only then
    /// this process's own path.
    /// </summary>
    public static string Executable => Environment.GetEnvironmentVariable("SYRIVAN_LAUNCHER_PATH")
        ?? (Environment.GetEnvironmentVariable("SYRIVAN_LAUNCHER_DIRECTORY") is { } directory
            ? Path.Combine(directory, "SyriVan.exe")
            : Application.ExecutablePath);
}

/// <summary>
/// Version goes through Version.Parse in Check, so an empty or malformed value throws there and
/// ends in Check's warning dialog.
/// </summary>
internal sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string Notes { get; set; } = "";
}

/// <summary>
/// The main window's update commands: checks the manifest, asks, downloads with progress, warns
/// connected viewers and hands over to the downloaded EXE, then exits.
/// </summary>
internal sealed class UpdateCoordinator(IWin32Window owner, Func<UserPreferences> preferences, Func<string, Task> warnViewers, Action<string> status)
{
    /// <summary>
    /// Set before the first await and cleared in finally, so a second Check started while one is
    /// pending returns at once without touching the dialog or the download.
    /// </summary>
    bool busy;

    public async Task Check()
    {
        if (busy) return;
        busy = true;
        try
        {
            // The same url is passed to Download later, so one check uses one address throughout.
            var url = preferences().UpdateManifestUrl;
            status("Buscando actualizaciones…");
            var manifest = await AppUpdater.Check(url, CancellationToken.None);
            // Both sides are normalized the same way before comparing. Version compares component
            // by component, so 1.10.0 counts as newer than 1.9.3.
            var version = AppUpdater.Normalize(Version.Parse(manifest.Version));
            var current = AppUpdater.Normalize(AppUpdater.Current);
            if (version <= current) { status("SyriVan está actualizado (versión " + current + ")."); return; }
            status("Hay una nueva versión de SyriVan: " + version + ".");
            if (MessageBox.Show(owner, "Hay una nueva versión de SyriVan: " + version + " (tienes la " + current + ").\n\n" + manifest.Notes +
                    "\n\n¿Descargarla e instalarla ahora? Los equipos conectados a este serán avisados y SyriVan se reiniciará.",
                    "Actualización de SyriVan", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            { status("Actualización pospuesta."); return; }
            // Progress<int> posts to the context it was created on, so status runs on the UI
            // thread even while the download continues elsewhere.
            var file = await AppUpdater.Download(manifest, url, new Progress<int>(percent => status("Descargando la actualización… " + percent + " %")), CancellationToken.None);
            status("Actualización " + version + " descargada y verificada. Avisando a los equipos conectados…");
            // Viewers are warned only after the download succeeded, so a failed download never
            // alerts them.
            await warnViewers("update");
            status("Instalando la actualización…");
            // Launch waits up to two minutes for the new EXE to take over, so it runs off the UI thread.
            await Task.Run(() => AppUpdater.Launch(file));
            // Reached only if Launch returned without throwing. Any exception skips the exit and
            // leaves the current version running.
            Application.Exit();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Every failure except OutOfMemoryException is shown both in the status line and in a
            // dialog.
            status("No se pudo actualizar: " + exception.Message);
            MessageBox.Show(owner, "No se pudo actualizar SyriVan: " + exception.Message, "SyriVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { busy = false; }
    }

    public void EditManifestUrl()
    {
        using var form = new Form { Text = "Dirección de actualizaciones", FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
            ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new(460, 104) };
        var box = new TextBox { Text = preferences().UpdateManifestUrl, Location = new(12, 34), Width = 436 };
        var ok = new Button { Text = "Aceptar", DialogResult = DialogResult.OK, Location = new(292, 68) };
        var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new(373, 68) };
        form.Controls.AddRange([new Label { Text = "Dirección HTTPS del archivo de versiones:", Location = new(12, 12), AutoSize = true }, box, ok, cancel]);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // An invalid address keeps the dialog open with the reason.
        form.FormClosing += (_, e) =>
        {
            // Closing with Cancel or the window's close box skips validation entirely.
            if (form.DialogResult != DialogResult.OK) return;
            // Only an IOException vetoes the close. The same trimmed text is what gets saved
            // below.
            try { AppUpdater.HttpsUrl(box.Text.Trim()); }
            catch (IOException exception) { e.Cancel = true; MessageBox.Show(form, exception.Message, "SyriVan", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        };
        if (form.ShowDialog(owner) != DialogResult.OK) return;
        // Preferences are fetched again here and only the address is changed before Save.
        var values = preferences();
        values.UpdateManifestUrl = box.Text.Trim();
        // Only IO and access errors from Save are caught, and they are reported in the status line
        // rather than in a dialog.
        try { values.Save(); status("Dirección de actualizaciones guardada."); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { status("No se pudo guardar la dirección de actualizaciones: " + exception.Message); }
    }
}
