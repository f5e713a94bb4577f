using System.IO;
using SyriVan.Compatibility;

namespace SyriVan.Tests;

public class RelayTests
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task ClientPairsWithAgentLogsInAndGetsFramesDirectly()
    {
        var (server, profile) = TestRelay.Start();
        using var _ = server;
        using var timeout = new CancellationTokenSource(Limit);
        var ct = timeout.Token;
        using var agent = await RelayConnection.Open(profile, "AGENT", "123456789", ct);
        // Open returns once the registration is written; a waiting agent counts as available.
        while (!await RelayDirectory.Available(profile, "123456789", ct)) await Task.Delay(20, ct);
        using var client = await RelayConnection.Open(profile, "CLIENT", "123456789", ct);
        Assert.Equal("BUSY", (await RelayDirectory.Query(profile, ["123456789"], ct)).States["123456789"]);
        bool? accepted = null;
        await Task.WhenAll(SessionAuth.Host(agent.Wire, "clave1", () => true, ok => accepted = ok, ct),
            SessionAuth.ViewerMode(client.Wire, "clave1", ct));
        Assert.True(accepted);

        var hosting = DirectImages.Negotiate(agent.Wire, profile, true, ct);
        using var viewer = await DirectImages.Negotiate(client.Wire, profile, false, ct);
        using var host = await hosting;
        var frame = new TaskCompletionSource<Packet>();
        viewer.Start(p => frame.TrySetResult(p), _ => { }, ct);
        host.Start(_ => { }, _ => { }, ct);
        while (!host.IsDirectAvailable) await Task.Delay(20, ct);
        var image = Compat.RandomBytes(5000);
        Assert.True(await host.TrySend(new("frame", Id: Protocol.Secret(16), Data: image, Size: 1), ct));
        Assert.Equal(image, (await frame.Task.WaitAsync(ct)).Data);
    }

    [Fact]
    public async Task RelayRefusesAbsentHostsAndWrongKeys()
    {
        var (server, profile) = TestRelay.Start();
        using var _ = server;
        var absent = await Assert.ThrowsAsync<IOException>(() => RelayConnection.Open(profile, "CLIENT", "987654321", default));
        Assert.Equal("Equipo no disponible u ocupado.", absent.Message);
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
        await ready.Task.WaitAsync(Limit, default);
        Assert.True(await RelayDirectory.Available(profile, "555666777", default));
        var (states, legacy) = await RelayDirectory.Query(profile, ["555666777", "111222333"], default);
        Assert.False(legacy);
        Assert.Equal("ONLINE", states["555666777"]);
        Assert.Equal("OFFLINE", states["111222333"]);
        stop.Cancel();
        await presence;
    }
}
