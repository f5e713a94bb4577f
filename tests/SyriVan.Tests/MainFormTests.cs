using System.Reflection;
using SyriVan.Client;

namespace SyriVan.Tests;

public class MainFormTests
{
    static void OnUiThread(Action action)
    {
        Exception? error = null;
        var thread = new Thread(() => { try { action(); } catch (Exception ex) { error = ex; } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start(); thread.Join();
        if (error is not null) throw new Exception("UI thread failed", error);
    }

    static object? Field(object target, string name, object? value = null)
    {
        var field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!;
        if (value is not null) field.SetValue(target, value);
        return field.GetValue(target);
    }

    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    [Fact]
    public void MainWindowShowsIdPasswordAndAvailability() => OnUiThread(() =>
    {
        using var form = new MainForm(false);
        form.Show(); Application.DoEvents();
        var texts = All(form).OfType<Label>().Select(x => x.Text).ToArray();
        Assert.Contains(ClientIdentity.Format(IdentityStore.Id), texts);
        Assert.Contains((string)Field(form, "password")!, texts);
        Field(form, "confirmed", true); Field(form, "available", true);
        typeof(MainForm).GetMethod("ShowIndicator", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, null);
        var indicator = (Label)Field(form, "indicatorText")!;
        Assert.Equal(("En línea · listo para recibir conexiones", Color.ForestGreen), (indicator.Text, indicator.ForeColor));
        Field(form, "exiting", true); form.Close();
    });

    [Fact]
    public void UiSelfCheckPasses() => OnUiThread(() => Assert.Equal(0, ClientUiChecks.Run()));
}
