using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using SyriVan.Client;

namespace SyriVan.Tests;

public class HostTests
{
    const string HostId = "123456789", ViewerId = "987654321";
    static readonly TimeSpan Limit = TimeSpan.FromSeconds(30);

    /// <summary>Posts to a control on the tests' UI thread. Mono's WindowsFormsSynchronizationContext
    /// posts to the first UI thread of the process, and creating a control installs it again, so
    /// this one puts itself back before each callback.</summary>
    sealed class UiContext(Control control) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => control.BeginInvoke(new Action(() => { SetSynchronizationContext(this); d(state); }));
        public override void Send(SendOrPostCallback d, object? state) => control.Invoke(d, state);
    }

    static RemoteDesktopSession Host(RelayProfile profile, AccessCredentials keys, ResumeStore store, Control? ui = null, Action<bool>? active = null)
    {
        if (ui is null) Ui.OnUiThread(() => { ui = new Control(); _ = ui.Handle; });
        var host = new RemoteDesktopSession(profile, HostId, () => keys, store, new UiContext(ui!), active ?? (_ => { }));
        host.Start();
        return host;
    }

    /// <summary>Logs in as a viewer on the wire and returns the host's resumeGrant.</summary>
    static async Task<Packet> Hello(RelayProfile profile, string secret, string mode = "auto", string? ticket = null)
    {
        using var timeout = new CancellationTokenSource(Limit);
        var ct = timeout.Token;
        RelayConnection relay;
        // The host registers again after each session.
        while (true)
            try { relay = await RelayConnection.Open(profile, "CLIENT", HostId, ct); break; }
            catch (IOException) { await Task.Delay(50, ct); }
        using var _ = relay;
        await SessionAuth.ViewerMode(relay.Wire, secret, ct, mode, ticket, ViewerId);
        using var direct = await DirectImages.Negotiate(relay.Wire, profile, false, ct);
        await relay.Wire.Send(new("sessionHello", ViewerId, "Ana", X: 37, Code: 26, Down: true), ct);
        Assert.Equal(26, (await relay.Wire.Receive(ct))!.Code);
        var grant = (await relay.Wire.Receive(ct))!;
        await relay.Wire.Send(new("end"), ct);
        return grant;
    }

    [Fact]
    public async Task ViewerLogsInSeesTheScreenAndControlsIt()
    {
        var log = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("SYRIVAN_INPUT_LOG", log);
        var (server, profile) = TestRelay.Start();
        using var _ = server;
        var store = new ResumeStore(_ => { });
        ViewerSession viewer = null!;
        // The viewer's tab and the host's notice share the UI thread, as in the program.
        Form window = null!, moved = null!;
        TabControl tabs = null!;
        Ui.OnUiThread(() =>
        {
            window = new Form { ClientSize = new Size(400, 300) };
            window.Controls.Add(tabs = new TabControl { Dock = DockStyle.Fill });
            window.Show();
        });
        var ui = new UiContext(window);
        T OnUi<T>(Func<T> action) { T result = default!; Ui.OnUiThread(() => result = action()); return result; }
        Task On(Func<Task> action)
        {
            var done = new TaskCompletionSource<bool>();
            ui.Post(async _ => { try { await action(); done.SetResult(true); } catch (Exception ex) { done.SetException(ex); } }, null);
            return done.Task;
        }
        void Until(Func<bool> condition)
        {
            var end = DateTime.UtcNow + Limit;
            while (!condition()) { Assert.True(DateTime.UtcNow < end); Thread.Sleep(20); }
        }
        T Field<T>(string name) => (T)Ui.Field(viewer.View, name)!;

        var active = new ConcurrentQueue<bool>();
        using var host = Host(profile, new("clave1"), store, window, active.Enqueue);
        while (!await RelayDirectory.Available(profile, HostId, default)) await Task.Delay(20);
        var connected = new TaskCompletionSource<bool>();
        var run = On(async () =>
        {
            viewer = new(HostId, "", SystemIcons.Application, _ => { });
            tabs.TabPages.Add(viewer.Page);
            SynchronizationContext.SetSynchronizationContext(ui); // creating the controls installed Mono's
            await viewer.Run(profile, "clave1", false, _ => connected.TrySetResult(true), ViewerId);
        });
        await Task.WhenAny(connected.Task, run, Task.Delay(Limit));
        Assert.True(connected.Task.IsCompleted, run.Exception?.ToString() ?? viewer?.Stage);
        try
        {
            Assert.Equal(Environment.MachineName, OnUi(() => viewer.Page.Text));
            var grant = viewer.Continuation!;
            Assert.Equal("random", grant.Mode);
            Assert.NotNull(store.FindHost(grant.Ticket, ViewerId, HostId, ResumeGrant.ProfileScope(profile), DateTime.UtcNow));
            Until(() => host.Active && OnUi(() => Application.OpenForms.OfType<SessionNotice>().Any()));

            await On(async () => { viewer.SetFocusWanted(true); await viewer.Select(true); });
            var picture = OnUi(() => Field<PictureBox>("picture"));
            Until(() => OnUi(() => picture.Image?.Size) == Screen.PrimaryScreen!.Bounds.Size);
            // A window opened on the host after the first full frame reaches the viewer as a change.
            OnUi(() => { (moved = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new(40, 40, 120, 120), BackColor = Color.Red }).Show(); return 0; });
            Until(() => OnUi(() => ((Bitmap)picture.Image).GetPixel(100, 100)) is { R: > 200, G: < 60, B: < 60 });

            // A click goes through the host's guard into SendInput; ending the session lets go of it.
            OnUi(() => typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(picture, [new MouseEventArgs(MouseButtons.Left, 1, picture.Width / 2, picture.Height / 2, 0)]));
            Until(() => File.ReadAllText(log).ToLowerInvariant().Contains("flags=0xc003"));
            // Before an update the viewer is told why the session will end, so it waits to resume.
            await host.Maintenance("update");
            Until(() => viewer.InterruptionReason == "update");
            await On(viewer.EndByUser);
            Until(() => active.Count == 2 && !host.Active && !OnUi(() => Application.OpenForms.OfType<SessionNotice>().Any()));
            Assert.Equal(new[] { true, false }, active);
            Assert.Contains("flags=0xc005", File.ReadAllText(log).ToLowerInvariant());
        }
        finally
        {
            OnUi(() => { viewer.Dispose(); moved?.Close(); window.Close(); return 0; });
            File.Delete(log);
        }
    }

    [Fact]
    public async Task FiveFailedLoginsLockTheHostOutForAWhile()
    {
        var (server, profile) = TestRelay.Start();
        using var _ = server;
        using var host = Host(profile, new("clave1"), new(_ => { }));
        for (var i = 0; i < 5; i++)
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Hello(profile, "otra"));
        // Locked: even the right key gets no challenge.
        await Assert.ThrowsAsync<IOException>(() => Hello(profile, "clave1"));
    }

    [Fact]
    public async Task ResumeNeedsAGrantThatWasNotRevoked()
    {
        var (server, profile) = TestRelay.Start();
        using var _ = server;
        var store = new ResumeStore(_ => { });
        store.UpdateHostCredentials("permanente", "");
        using var host = Host(profile, new("clave1", "permanente"), store);
        var first = await Hello(profile, "permanente");
        Assert.Equal(1, first.Code);
        // A resumed session keeps the unattended access and gets a fresh grant.
        var second = await Hello(profile, first.Text!, "resume", first.Id);
        Assert.Equal((1, false), (second.Code, second.Down));
        Assert.NotEqual(first.Id, second.Id);
        // The fresh grant replaced the first; a change of keys revokes the fresh one too.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Hello(profile, first.Text!, "resume", first.Id));
        store.UpdateHostCredentials("nueva", "");
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Hello(profile, second.Text!, "resume", second.Id));
    }
}
