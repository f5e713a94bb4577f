// Stand-in for the relay server ("RelayServer") the client connects through; it does the relay's
// work for local runs and tests and is not the real relay.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using SyriVan.Shared;

namespace SyriVan.Relay;

/// <summary>
/// TLS on one TCP port, first line ROLE|id|key: AGENT waits for a viewer, CLIENT is paired with a
/// waiting agent and bytes are copied both ways, PRESENCE keeps an id online, STATUS/STATUSLIST
/// report ids. UDP on the same port tells a sender its own address ("AZD1").
/// An id is ONLINE while an agent waits or a presence connection lives under it (STATUS and
/// STATUSLIST alike, so a host keeping an AGENT registered reads as available), and BUSY in
/// STATUSLIST while a paired session runs under it.
/// </summary>
public sealed class RelayServer : IDisposable
{
    private sealed record Agent(TcpClient Tcp, SslStream Ssl, byte[] Buffer, Task<int> First);
    private readonly string key;
    private readonly X509Certificate2 certificate;
    private readonly TcpListener listener;
    private UdpClient? udp;
    private readonly object sync = new();
    private readonly Dictionary<string, List<Agent>> agents = [];
    private readonly Dictionary<string, int> presence = [], sessions = [];
    private readonly HashSet<TcpClient> open = [];
    private int disposed;

    public RelayServer(string key, X509Certificate2 certificate, int port = 0, IPAddress? address = null)
    {
        this.key = key;
        this.certificate = certificate;
        listener = new TcpListener(address ?? IPAddress.Loopback, port);
    }

    public int Port { get; private set; }

    public void Start()
    {
        listener.Start();
        var local = (IPEndPoint)listener.LocalEndpoint;
        Port = local.Port;
        udp = new UdpClient(new IPEndPoint(local.Address, Port));
        _ = Task.Run(Accept);
        _ = Task.Run(Discovery);
    }

    private async Task Accept()
    {
        while (true)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync(); }
            catch (Exception) when (disposed == 0) { continue; }
            catch (Exception) { return; }
            lock (sync) open.Add(tcp);
            _ = Task.Run(() => Serve(tcp));
        }
    }

    private async Task Serve(TcpClient tcp)
    {
        var ssl = new SslStream(tcp.GetStream(), false);
        var keep = false;
        try
        {
            await ssl.AuthenticateAsServerAsync(certificate, false, SslProtocols.Tls12, false);
            var fields = (await Lines.Read(ssl)).Split('|');
            var ids = fields.Length == 3 ? fields[1].Split(',') : [];
            if (fields.Length != 3 || fields[0] is not ("AGENT" or "CLIENT" or "PRESENCE" or "STATUS" or "STATUSLIST") ||
                !ids.All(ClientIdentity.ValidId) || fields[0] != "STATUSLIST" && ids.Length != 1)
            {
                await Lines.Write(ssl, "BADREQUEST");
                return;
            }
            if (fields[2] != key)
            {
                await Lines.Write(ssl, "DENIED");
                return;
            }
            var id = ids[0];
            switch (fields[0])
            {
                case "AGENT":
                    // The pending read notices an agent that leaves while waiting; after pairing
                    // it is the first read of the agent-to-viewer copy.
                    var buffer = new byte[16 * 1024];
                    var agent = new Agent(tcp, ssl, buffer, ssl.ReadAsync(buffer, 0, buffer.Length));
                    lock (sync) (agents.TryGetValue(id, out var list) ? list : agents[id] = []).Add(agent);
                    _ = agent.First.ContinueWith(_ =>
                    {
                        lock (sync) if (!agents[id].Remove(agent)) return;
                        Close(agent.Tcp, agent.Ssl);
                    });
                    keep = true;
                    break;
                case "CLIENT":
                    await Pair(id, ssl);
                    break;
                case "PRESENCE":
                    Count(presence, id, 1);
                    try
                    {
                        await Lines.Write(ssl, "READY");
                        while (await Lines.Read(ssl) == "PING") await Lines.Write(ssl, "PONG");
                    }
                    finally { Count(presence, id, -1); }
                    break;
                case "STATUS":
                    await Lines.Write(ssl, Online(id) ? "ONLINE" : "OFFLINE");
                    break;
                default:
                    await Lines.Write(ssl, JsonSerializer.Serialize(ids.Distinct().ToDictionary(x => x, State)));
                    break;
            }
        }
        catch (Exception) { }
        finally { if (!keep) Close(tcp, ssl); }
    }

    private async Task Pair(string id, SslStream viewer)
    {
        Agent? agent;
        lock (sync)
        {
            agent = agents.TryGetValue(id, out var list) ? list.FirstOrDefault() : null;
            if (agent is not null) { list!.Remove(agent); Count(sessions, id, 1); }
        }
        if (agent is null)
        {
            await Lines.Write(viewer, "OFFLINE");
            return;
        }
        try
        {
            await Lines.Write(viewer, "PAIRED");
            await Task.WhenAny(Copy(agent.Ssl, viewer, agent.Buffer, agent.First),
                Copy(viewer, agent.Ssl, new byte[16 * 1024], null));
        }
        finally
        {
            Count(sessions, id, -1);
            Close(agent.Tcp, agent.Ssl);
        }
    }

    private static async Task Copy(Stream from, Stream to, byte[] buffer, Task<int>? first)
    {
        for (var read = await (first ?? from.ReadAsync(buffer, 0, buffer.Length)); read > 0;
             read = await from.ReadAsync(buffer, 0, buffer.Length))
        {
            await to.WriteAsync(buffer, 0, read);
            await to.FlushAsync();
        }
    }

    private string State(string id) => Count(sessions, id, 0) > 0 ? "BUSY" : Online(id) ? "ONLINE" : "OFFLINE";

    private bool Online(string id)
    {
        lock (sync) return agents.TryGetValue(id, out var list) && list.Count > 0 || Count(presence, id, 0) > 0;
    }

    private int Count(Dictionary<string, int> counts, string id, int change)
    {
        lock (sync)
        {
            counts.TryGetValue(id, out var count);
            return counts[id] = count + change;
        }
    }

    private void Close(TcpClient tcp, SslStream ssl)
    {
        lock (sync) open.Remove(tcp);
        ssl.Dispose();
        tcp.Dispose();
    }

    private async Task Discovery()
    {
        while (true)
        {
            UdpReceiveResult request;
            try { request = await udp!.ReceiveAsync(); }
            catch (Exception) when (disposed == 0) { continue; }
            catch (Exception) { return; }
            var from = request.RemoteEndPoint;
            if (request.Buffer.Length != 64 || Encoding.ASCII.GetString(request.Buffer, 0, 4) != "AZD1" ||
                from.AddressFamily != AddressFamily.InterNetwork)
                continue;
            // First 20 bytes echoed, sender IPv4 at 20, its port big-endian at 24.
            var reply = new byte[64];
            Array.Copy(request.Buffer, reply, 20);
            from.Address.GetAddressBytes().CopyTo(reply, 20);
            reply[24] = (byte)(from.Port >> 8);
            reply[25] = (byte)from.Port;
            try { await udp.SendAsync(reply, reply.Length, from); }
            catch (Exception) { }
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        listener.Stop();
        udp?.Dispose();
        TcpClient[] all;
        lock (sync) { all = [.. open]; open.Clear(); }
        foreach (var tcp in all) tcp.Dispose();
    }
}
