using System.Reflection;
using SyriVan.Client;

// Tests share static state (UiDelivery.Context, the per-user data folder), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyriVan.Tests;

static class Ui
{
    static Control? loop;

    /// <summary>
    /// Runs the action on the one UI thread of the test process (Mono's Windows Forms is not happy
    /// with a new UI thread per test), with its message loop running.
    /// </summary>
    internal static void OnUiThread(Action action)
    {
        if (loop is null)
        {
            using var ready = new ManualResetEventSlim();
            var thread = new Thread(() => { loop = new Control(); _ = loop.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(); ready.Wait();
        }
        Exception? error = null;
        loop!.Invoke(new Action(() => { try { action(); } catch (Exception ex) { error = ex; } }));
        if (error is not null) throw new Exception("UI thread failed", error);
    }

    internal static object? Field(object target, string name, object? value = null)
    {
        var field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!;
        if (value is not null) field.SetValue(target, value);
        return field.GetValue(target);
    }

    internal static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
}

public class MainFormTests
{
    [Fact]
    public void MainWindowShowsIdAndPassword() => Ui.OnUiThread(() =>
    {
        using var form = new MainForm(false);
        form.Show(); Application.DoEvents();
        var texts = Ui.All(form).OfType<Label>().Select(x => x.Text).ToArray();
        Assert.Contains(ClientIdentity.Format(IdentityStore.Id), texts);
        Assert.Contains((string)Ui.Field(form, "password")!, texts);
        Ui.Field(form, "exiting", true); form.Close();
    });

    [Fact]
    public void UiSelfCheckPasses() => Ui.OnUiThread(() => Assert.Equal(0, ClientUiChecks.Run()));
}
