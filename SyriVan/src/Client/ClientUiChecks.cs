namespace SyriVan.Client;

/// <summary>
/// The --check-ui self-check: builds the program's own controls off screen, checks that they behave
/// and writes what failed. Returns 0 when all pass, 1 otherwise.
/// </summary>
internal static class ClientUiChecks
{
    public static int Run()
    {
        var failures = new List<string>();
        void Check(bool passed, string what) { if (!passed) failures.Add(what); }
        // "Señal" against the query "senal" tests accent folding. The two dates fix the order the
        // first check expects.
        var preferences = new UserPreferences { Recent = [
            new() { Id = "123456789", Name = "Oficina Señal", LastConnected = DateTime.UtcNow },
            new() { Id = "987654321", Name = "Casa", LastConnected = DateTime.UtcNow.AddDays(-1) }] };
        // The form is shown far off screen and kept out of the taskbar. Showing it is what lets
        // the Visible checks below see real visibility.
        using (var host = new Form { StartPosition = FormStartPosition.Manual, Location = new(-10000, -10000), ShowInTaskbar = false })
        {
            var pane = new RecentPane(preferences) { Dock = DockStyle.Fill };
            host.Controls.Add(pane);
            host.Show();
            // The checks rely on the list filtering as soon as the text changes. The result is the
            // IDs in displayed order.
            string[] Visible(string query) { pane.SearchInput.Text = query; return [.. pane.VisibleComputers.Select(x => x.Id)]; }
            Check(Visible("").SequenceEqual(["123456789", "987654321"]), "la lista reciente muestra todos los equipos sin búsqueda");
            Check(Visible("senal").SequenceEqual(["123456789"]), "la búsqueda por nombre ignora mayúsculas y acentos");
            Check(Visible("987 654-3").SequenceEqual(["987654321"]), "la búsqueda por ID admite separadores");
            Check(Visible("zzz").Length == 0 && !pane.RecentList.Visible && pane.Controls.OfType<Label>().Any(x => x.Visible && x.Text.StartsWith("No hay equipos")), "sin coincidencias se muestra el texto vacío");
            host.Close();
        }
        bool Same(string key, string confirm) => SettingsForm.Same(new TextBox { Text = key }, new TextBox { Text = confirm });
        Check(Same("abc", "abc") && Same(new string('x', 64), new string('x', 64)), "la configuración acepta claves de 3 a 64 caracteres confirmadas");
        // Lengths 2 and 65 fall just outside the accepted 3 to 64. A key of only spaces and a
        // mismatched confirmation must also fail.
        Check(!Same("ab", "ab") && !Same("   ", "   ") && !Same("abcd", "abce") && !Same(new string('x', 65), new string('x', 65)), "la configuración rechaza claves cortas, vacías, largas o sin confirmar");
        // Parse falls back to its second argument for an unreadable colour, so "morado" must equal
        // the default idle colour.
        Check(TabColors.Foreground(TabColors.Parse(TabColors.DefaultSelected, TabColors.DefaultSelected)) == Color.White
            && TabColors.Foreground(TabColors.Parse(TabColors.DefaultIdle, TabColors.DefaultIdle)) == Color.Black
            && TabColors.Parse("morado", TabColors.DefaultIdle) == TabColors.Parse(TabColors.DefaultIdle, TabColors.DefaultSelected), "el contraste de los colores de pestaña");
        foreach (var failure in failures) Console.Error.WriteLine("Falla: " + failure);
        return failures.Count == 0 ? 0 : 1;
    }
}
