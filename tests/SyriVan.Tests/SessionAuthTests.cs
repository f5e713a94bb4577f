using System.Net;
using System.Net.Sockets;

namespace SyriVan.Tests;

static class Loopback
{
    /// Two Wires joined by a loopback TCP connection.
    internal static (Wire A, Wire B) Pair()
    {
        // Port 0 lets the OS pick a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var client = new TcpClient(AddressFamily.InterNetwork);
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            // Stopping the listener afterwards leaves the accepted connection open.
            return (new Wire(client.GetStream()), new Wire(listener.AcceptTcpClient().GetStream()));
        }
        finally { listener.Stop(); }
    }
}

public class SessionAuthTests
{
    const string Ticket = "0123456789abcdef0123456789ABCDEF", Viewer = "123456789";

    /// Runs SessionAuth.Host against the given viewer side; Summary is "host exception/viewer
    /// exception/host result/authenticated mode".
    static async Task<(string Summary, Exception? Host, Exception? Viewer)> Login(
        Func<Wire, Task> viewer, AccessCredentials? credentials = null)
    {
        var (h, v) = Loopback.Pair();
        using (h) using (v)
        {
            bool? result = null; string? mode = null;
            // Random password abc123, emergency key urgencia. The resume lookup yields a mode only
            // for Ticket with Viewer.
            var host = Catch(SessionAuth.Host(h, () => credentials ?? new AccessCredentials("abc123", "permanente", "urgencia"),
                () => true, ok => result = ok, default, m => mode = m,
                (ticket, viewer) => ticket == Ticket && viewer == Viewer ? "reanudar" : null));
            // Both sides run at once; Catch keeps one side's failure from leaving the other
            // unawaited.
            var view = Catch(viewer(v));
            var (hostError, viewerError) = (await host, await view);
            return ($"{hostError?.GetType().Name}/{viewerError?.GetType().Name}/{result}/{mode}", hostError, viewerError);
        }
    }

    static async Task<Exception?> Catch(Task task)
    {
        try { await task; return null; }
        catch (Exception ex) { return ex; }
    }

    [Fact]
    public async Task EmergencyTakesOnlyTheEmergencyKey()
    {
        Assert.Equal("//True/emergency", (await Login(v => SessionAuth.ViewerMode(v, "urgencia", default, "emergency"))).Summary);
        // The random password is refused in emergency mode, and both ends see the refusal.
        var wrong = await Login(v => SessionAuth.ViewerMode(v, "abc123", default, "emergency"));
        Assert.Equal("UnauthorizedAccessException/UnauthorizedAccessException/False/", wrong.Summary);
        Assert.Equal("Clave incorrecta o tipo de acceso deshabilitado.", wrong.Viewer!.Message);
    }

    [Fact]
    public async Task DisabledRandomAccessRefusesAnEmptyPassword()
    {
        // With an empty random password, an empty attempt must not match.
        var empty = await Login(v => SessionAuth.ViewerMode(v, "", default, "random"), new("", "permanente"));
        Assert.Equal("UnauthorizedAccessException/UnauthorizedAccessException/False/", empty.Summary);
    }

    [Fact]
    public async Task ResumeRefusesAMalformedTicketBeforeSendingAnything()
    {
        using var wire = new Wire(new MemoryStream());
        // The stream is empty, so the ArgumentException shows the ticket is checked before any
        // read or write.
        await Assert.ThrowsAsync<ArgumentException>(() => SessionAuth.ViewerMode(wire, "x", default, "resume", "12", Viewer));
    }

    [Fact]
    public async Task HostRefusesOutdatedViewersBeforeAnyChallenge()
    {
        // An old version, an unknown mode, an extra field and a resume hello are each refused with
        // the update message.
        foreach (var hello in new[] { "2.4|auto", "2.5|otro", "2.5|auto|x", "2.5|resume|" + Ticket })
        {
            var old = await Login(v => v.Send(new("incoming", Protocol.Secret(16), hello)));
            Assert.Equal("Actualiza ambos clientes a 2.5.", old.Host!.Message);
        }
    }
}
