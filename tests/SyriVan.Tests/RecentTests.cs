using System.Reflection;
using SyriVan.Client;

namespace SyriVan.Tests;

public class RecentTests
{
    [Fact]
    public void RecentListRenamesRemovesAndShowsStates() => Ui.OnUiThread(() =>
    {
        // Works on the real stored preferences; Recent is overwritten and saved by the pane.
        var preferences = UserPreferences.Load();
        preferences.Recent = [
            new() { Id = "111111111", Name = "Oficina", LastConnected = DateTime.UtcNow },
            new() { Id = "222222222", Name = "Casa", LastConnected = DateTime.UtcNow.AddMinutes(-1) },
            new() { Id = "333333333", Name = "Taller", LastConnected = DateTime.UtcNow.AddMinutes(-2) }];
        using var form = new Form();
        var pane = new RecentPane(preferences);
        form.Controls.Add(pane); form.Show();
        // Subitem 2 holds the state text.
        string[] Rows() => [.. pane.RecentList.Items.Cast<ListViewItem>().Select(x => x.Text + "|" + x.SubItems[2].Text)];
        var note = Ui.All(pane).OfType<Label>().Last(x => x.Dock == DockStyle.Bottom);
        pane.SetStates(new() { ["111111111"] = "ONLINE", ["222222222"] = "BUSY", ["333333333"] = "OFFLINE" }, false);
        Assert.Equal(["Oficina|En línea", "Casa|En línea · ocupado", "Taller|Desconectado"], Rows());
        pane.SetActive("333333333");
        // With true, an ID missing from the map shows as unchecked, and the active ID shows as
        // connected.
        pane.SetStates(new() { ["111111111"] = "ONLINE", ["333333333"] = "OFFLINE" }, true);
        Assert.Equal(["Oficina|En línea", "Casa|Sin comprobar", "Taller|Conectado contigo"], Rows());
        Assert.StartsWith("Relay antiguo", note.Text);
        // OnAfterLabelEdit is protected, so reflection simulates renaming row 1; the spaces are
        // trimmed.
        typeof(ListView).GetMethod("OnAfterLabelEdit", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(pane.RecentList, [new LabelEditEventArgs(1, " Casa nueva ")]);
        pane.RecentList.Items[0].Selected = true;
        // The third menu item removes the selected first row.
        pane.RecentList.ContextMenuStrip!.Items[2].PerformClick();
        // Lets queued UI work finish before the preferences are reloaded.
        Application.DoEvents();
        Assert.Equal(["Casa nueva", "Taller"], UserPreferences.Load().Recent.Select(x => x.Name));
    });

    [Fact]
    public void AccessKeysAreSavedProtected() => Ui.OnUiThread(() =>
    {
        using var settings = new SettingsForm(null, "<emergency-password>");
        settings.Show();
        var boxes = settings.Controls.OfType<TextBox>().ToArray();
        settings.Controls.OfType<CheckBox>().First().Checked = true;
        // Both boxes get the same text.
        boxes[0].Text = boxes[1].Text = "clave-permanente";
        settings.Controls.OfType<Button>().First(x => x.Text == "Guardar").PerformClick();
        Assert.Equal((DialogResult.OK, "clave-permanente", "<emergency-password>"), (settings.DialogResult, settings.UnattendedPassword, settings.EmergencyPassword));
        var preferences = UserPreferences.Load();
        preferences.UnattendedPassword = settings.UnattendedPassword;
        preferences.Save();
        // The password must not appear as plain text in the saved file, yet it loads back
        // unchanged.
        Assert.DoesNotContain("clave-permanente", File.ReadAllText(Path.Combine(IdentityStore.Root, "preferences.dat")));
        Assert.Equal("clave-permanente", UserPreferences.Load().UnattendedPassword);
    });
}
