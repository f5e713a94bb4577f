using System.IO;
using SyriVan.Compatibility;

namespace SyriVan.Tests;

public class RelayTests
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task RelayRefusesAbsentHostsAndWrongKeys()
    {
        var (server, profile) = TestRelay.Start();
        using var _ = server;
        // No host holds presence for 987654321, so the relay reports it unavailable rather than
        // timing out.
        var absent = await Assert.ThrowsAsync<IOException>(() => RelayConnection.Open(profile, "CLIENT", "987654321", default));
        Assert.Equal("Equipo no disponible u ocupado.", absent.Message);
        // A key the relay does not hold is refused by the relay itself, and its reason follows the
        // fixed prefix.
        var refused = await Assert.ThrowsAsync<IOException>(() =>
            RelayConnection.Open(profile with { RelayKey = "clave-que-no-es-del-relay" }, "CLIENT", "987654321", default));
        Assert.StartsWith("RelayServer rechazó la conexión: ", refused.Message);
    }

    [Fact]
    public async Task PresenceKeepsTheIdOnline()
    {
        var (server, profile) = TestRelay.Start();
        using var _ = server;
        using var stop = new CancellationTokenSource();
        var ready = new TaskCompletionSource<bool>();
        var presence = RelayDirectory.Presence(profile, "555666777", stop.Token, up => { if (up) ready.TrySetResult(true); });
        // Presence must report up before querying, or the ID could still read as offline. Limit
        // keeps a stalled relay from hanging the test.
        await ready.Task.WaitAsync(Limit, default);
        Assert.True(await RelayDirectory.Available(profile, "555666777", default));
        var (states, legacy) = await RelayDirectory.Query(profile, ["555666777", "111222333"], default);
        Assert.False(legacy);
        Assert.Equal("ONLINE", states["555666777"]);
        Assert.Equal("OFFLINE", states["111222333"]);
        // Cancelling and awaiting ends the presence loop before the server is disposed.
        stop.Cancel();
        await presence;
    }
}
