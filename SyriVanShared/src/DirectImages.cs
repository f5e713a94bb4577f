/*
 * Sets up and runs an encrypted UDP side channel that carries image frames straight from host to
 * viewer, falling back to the relay when it cannot. Negotiate gathers local and relay-reflected
 * IPv4 endpoints, swaps them and random nonces with the peer over the relay, and derives one key
 * per direction. Start then runs a receive loop and a once-per-second probe loop. Probes and their
 * echoes set the peer address and show whether it is still answering. TrySend splits a frame into
 * sealed datagrams and waits for the viewer's acknowledgement, and route changes are reported
 * through the callback given to Start.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using SyriVan.Compatibility;
namespace SyriVan.Shared;

public sealed class DirectImages : IDisposable
{
    /// <summary>
    /// Payload bytes per frame datagram; with the 33-byte chunk header and the 28-byte seal, a full
    /// datagram is 1161 bytes, under the 1200-byte receive limit.
    /// </summary>
    private const int Chunk = 1100;
    /// <summary>
    /// Largest frame accepted in either direction; at 4 MiB a frame needs 3814 chunks, which still
    /// fits the 16-bit part fields.
    /// </summary>
    private const int MaxFrame = 4 * 1024 * 1024;
    private sealed record Offer(string[] Endpoints);
    private readonly UdpClient? udp;
    /// <summary>
    /// sendKey seals outgoing datagrams and receiveKey opens incoming ones; each side's pair is the
    /// other side's pair swapped.
    /// </summary>
    private readonly byte[] sendKey, receiveKey;
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Serialises Send so that sequence numbers are assigned and datagrams sent one at a time
    /// across the probe, receive and frame paths.
    /// </summary>
    private readonly SemaphoreSlim sendGate = new(1, 1);
    private readonly object sync = new();
    /// <summary>
    /// Sequence numbers already accepted, used together with highest to drop replays.
    /// </summary>
    private readonly HashSet<ulong> received = new();
    private readonly bool host;
    private readonly IPEndPoint[] candidates;
    private IPEndPoint? peer;
    /// <summary>
    /// lastPong and disableUntil are tick counts read by Ready; probeValue is the number carried by
    /// the latest ping.
    /// </summary>
    private long lastPong, disableUntil, probeValue;
    private ulong sequence, highest;
    private Action<Packet>? frame;
    private Action<string>? route;
    private string? lastRoute;
    /// <summary>
    /// delivered and sending belong to the host's frame in flight; the assembly fields below hold
    /// the viewer's partly received frame.
    /// </summary>
    private TaskCompletionSource<long>? delivered;
    private long sending, assemblyId, lastComplete, assemblyAt;
    private byte[]? assembly, ticket;
    private bool[]? pieces;
    private int count, disposed;
    private DirectImages(UdpClient? udp, byte[] sendKey, byte[] receiveKey, IPEndPoint[] candidates, bool host)
    { this.udp = udp; this.sendKey = sendKey; this.receiveKey = receiveKey; this.candidates = candidates; this.host = host; }
    /// <summary>
    /// Both sides must call this at the same step of the relay exchange, since it sends one
    /// directOffer and expects the next relay message to be the peer's. A local discovery failure
    /// still sends an offer, with no endpoints and no socket.
    /// </summary>
    public static async Task<DirectImages> Negotiate(Wire relay, RelayProfile profile, bool host, CancellationToken ct)
    {
        UdpClient? socket = null; var endpoints = new List<string>();
        try
        {
            // Ephemeral port on all interfaces; the same port is advertised with every local
            // address.
            socket = new(new IPEndPoint(IPAddress.Any, 0));
            socket.Client.ReceiveBufferSize = 2 * 1024 * 1024;
            var port = ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
            try { endpoints.AddRange(NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
                .Select(a => new IPEndPoint(a.Address, port).ToString())); }
            catch (NetworkInformationException) { }
            // The reflection lookup gets 1.2 seconds in total; if it fails or times out, only
            // local addresses are offered.
            using var discovery = CancellationTokenSource.CreateLinkedTokenSource(ct); discovery.CancelAfter(1200);
            try
            {
                var relayAddresses = await Compat.Resolve(profile.Host, discovery.Token);
                var server = new IPEndPoint(relayAddresses.First(a => a.AddressFamily == AddressFamily.InterNetwork), profile.Port);
                // 64-byte probe made of a fixed 4-byte tag and 16 random bytes, which the reply
                // must echo in its first 20 bytes.
                var probe = new byte[64]; "AZD1"u8.CopyTo(probe); Compat.RandomFill(probe.AsSpan(4, 16));
                await socket.SendAsync(probe, server, discovery.Token);
                var reply = await socket.ReceiveAsync(discovery.Token);
                // The reply must come from the resolved relay address, be 64 bytes long and echo
                // the probe; bytes 20–23 then hold an IPv4 address and bytes 24–25 a big-endian
                // port.
                if (reply.RemoteEndPoint.Equals(server) && reply.Buffer.Length == 64 && reply.Buffer.AsSpan(0, 20).SequenceEqual(probe.AsSpan(0, 20)))
                {
                    var address = new IPAddress(reply.Buffer.Skip(20).Take(4).ToArray());
                    var mappedPort = BinaryPrimitives.ReadUInt16BigEndian(reply.Buffer.AsSpan(24, 2));
                    var stun = new IPEndPoint(address, mappedPort);
                    // The reflected endpoint goes first so that it survives the 12-entry cap
                    // applied to the offer.
                    if (stun.Port > 0) endpoints.Insert(0, stun.ToString());
                }
            }
            catch (Exception exception) when (exception is SocketException or OperationCanceledException or InvalidOperationException) { }
        }
        catch (Exception exception) when (exception is SocketException or NetworkInformationException)
        {
            socket?.Dispose(); socket = null; endpoints.Clear();
        }
        try
        {
            using var offerTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct); offerTimeout.CancelAfter(5000);
            var nonce = Compat.RandomBytes(32);
            // Duplicates are removed before the cap, so up to 12 distinct endpoints are advertised
            // alongside a fresh 32-byte nonce.
            await relay.Send(new("directOffer", Data: nonce, Text: JsonSerializer.Serialize(new Offer(endpoints.Distinct().Take(12).ToArray()))), offerTimeout.Token);
            var received = await relay.Receive(offerTimeout.Token);
            // The nonce must be exactly 32 bytes and the offer text at most 4096 characters before
            // any parsing.
            if (received?.Type != "directOffer" || received.Data?.Length != 32 || received.Text?.Length > 4096) throw new IOException("Negociación 2.5 inválida. Actualiza ambos clientes.");
            var offer = JsonSerializer.Deserialize<Offer>(received.Text ?? "") ?? throw new IOException("Oferta vacía.");
            if (offer.Endpoints.Length > 12) throw new IOException("Demasiadas direcciones.");
            // Unparseable, port-zero, non-IPv4, any-address and broadcast entries are dropped; an
            // empty result leaves the session on the relay.
            var candidates = offer.Endpoints.Select(x => Compat.TryParseEndpoint(x, out var ep) ? ep : null)
                .Where(ep => ep != null && ep.Port > 0 && ep.Address.AddressFamily == AddressFamily.InterNetwork && !ep.Address.Equals(IPAddress.Any) && !ep.Address.Equals(IPAddress.Broadcast)).Cast<IPEndPoint>().ToArray();
            // Both sides hash the host nonce followed by the viewer nonce, so they reach the same
            // transcript and the same two labelled keys. The host sends with hostKey and the
            // viewer receives with it; viewerKey works the other way.
            var transcript = Compat.Sha256(host ? nonce.Concat(received.Data!).ToArray() : received.Data!.Concat(nonce).ToArray());
            var hostKey = Compat.Hmac(transcript, "host-images"u8);
            var viewerKey = Compat.Hmac(transcript, "viewer-images"u8);
            Compat.ZeroMemory(transcript); Compat.ZeroMemory(nonce);
            return new DirectImages(socket, host ? hostKey : viewerKey, host ? viewerKey : hostKey, candidates, host);
        }
        catch { socket?.Dispose(); throw; }
    }
    /// <summary>
    /// Call once after Negotiate; cancelling ct disposes the instance, which ends both loops.
    /// </summary>
    public void Start(Action<Packet> frame, Action<string> route, CancellationToken ct)
    {
        this.frame = frame; this.route = route;
        ct.Register(Dispose);
        SetRoute("VPS · probando ruta directa");
        // Without a socket or any peer candidate, no loops start and the route stays on the relay.
        if (udp == null || candidates.Length == 0) { SetRoute("VPS"); return; }
        _ = Task.Run(Receive);
        _ = Task.Run(Probes);
    }
    private void SetRoute(string text)
    {
        // Repeated labels are suppressed under the lock, while the callback runs outside it.
        lock (sync) if (lastRoute == text) return; else lastRoute = text;
        route?.Invoke(text);
    }
    public bool IsDirectAvailable => Ready;
    public void RelayFrameReceived() => SetRoute("VPS");
    /// <summary>
    /// Direct sending needs a confirmed peer, a pong within the last 3 seconds, and no failure
    /// back-off still running.
    /// </summary>
    private bool Ready => peer != null && Compat.TickCount64 - Interlocked.Read(ref lastPong) < 3000 && Compat.TickCount64 > Interlocked.Read(ref disableUntil);
    private async Task Probes()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                // Each round uses a new number; only an echo of the latest number counts as a
                // pong.
                var value = Interlocked.Increment(ref probeValue);
                var ping = new byte[9]; ping[0] = 1; BinaryPrimitives.WriteInt64BigEndian(ping.AsSpan(1), value);
                // Pings go to every advertised candidate plus the address that last answered,
                // which is null and filtered out before the first pong.
                foreach (var endpoint in candidates.Append(peer!).Where(x => x != null).Distinct())
                {
                    try { await Send(ping, endpoint, stop.Token); } catch (SocketException) { }
                }
                if (!Ready) SetRoute("VPS");
                await Task.Delay(1000, stop.Token);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or SocketException) { }
    }
    private async Task Send(byte[] plain, IPEndPoint endpoint, CancellationToken ct)
    {
        if (udp == null) return;
        await sendGate.WaitAsync(ct);
        try
        {
            // Datagram layout is 4 zero bytes and an 8-byte big-endian sequence, which together
            // form the 12-byte nonce, then the 16-byte tag, then the ciphertext, for 28 bytes of
            // overhead.
            var packet = new byte[plain.Length + 28];
            // Sequence starts at 1 and increases with every datagram under this key; overflow
            // throws instead of wrapping.
            BinaryPrimitives.WriteUInt64BigEndian(packet.AsSpan(4, 8), sequence = checked(sequence + 1));
            using var aes = new LegacyAesGcm(sendKey, 16);
            aes.Encrypt(packet.AsSpan(0, 12), plain, packet.AsSpan(28), packet.AsSpan(12, 16));
            await udp.SendAsync(packet, endpoint, ct);
        }
        finally { sendGate.Release(); }
    }
    /// <summary>
    /// Host only. Returns false without sending when the direct path is not Ready, the data is
    /// missing or over MaxFrame, or Id is not 32 characters, so the caller can use the relay
    /// instead.
    /// </summary>
    public async Task<bool> TrySend(Packet packet, CancellationToken ct)
    {
        if (!host || !Ready || packet.Data == null || packet.Data.Length > MaxFrame || packet.Id?.Length != 32) return false;
        var target = peer!;
        var ack = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
        // packet.Size serves as the frame number that the viewer's acknowledgement must match.
        Interlocked.Exchange(ref sending, packet.Size); Volatile.Write(ref delivered, ack);
        try
        {
            // Example: a 2500-byte frame gives (2500+1099)/1100 = 3 parts of 1100, 1100 and 300
            // bytes.
            var parts = (packet.Data.Length + Chunk - 1) / Chunk;
            for (var part = 0; part < parts; part++)
            {
                var count = Math.Min(Chunk, packet.Data.Length - part * Chunk);
                // Chunk header is type 3, frame number (8 bytes), part index and part count (2
                // each), total length (4), and the 16-byte id from the hex Id; the payload starts
                // at offset 33.
                var datagram = new byte[33 + count];
                datagram[0] = 3;
                BinaryPrimitives.WriteInt64BigEndian(datagram.AsSpan(1, 8), packet.Size);
                BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(9, 2), (ushort)part);
                BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(11, 2), (ushort)parts);
                BinaryPrimitives.WriteInt32BigEndian(datagram.AsSpan(13, 4), packet.Data.Length);
                Compat.FromHex(packet.Id).CopyTo(datagram, 17);
                packet.Data.AsSpan(part * Chunk, count).CopyTo(datagram.AsSpan(33));
                await Send(datagram, target, ct);
                // A 1 ms pause after every eighth datagram paces the burst.
                if (part % 8 == 7) await Task.Delay(1, ct);
            }
            // Only the viewer's acknowledgement completes ack; no reply within 500 ms counts as a
            // failure.
            await ack.Task.WaitAsync(TimeSpan.FromMilliseconds(500), ct);
            SetRoute("Directa cifrada (P2P)");
            return true;
        }
        catch (Exception exception) when (exception is TimeoutException or SocketException or ObjectDisposedException)
        {
            // A timeout or socket failure turns direct sending off for 15 seconds, keeping Ready
            // false meanwhile.
            Interlocked.Exchange(ref disableUntil, Compat.TickCount64 + 15000); SetRoute("VPS · respaldo automático"); return false;
        }
        finally { Volatile.Write(ref delivered, null); }
    }
    private async Task Receive()
    {
        UdpReceiveResult message = default;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                try { message = await udp!.ReceiveAsync(stop.Token); }
                catch (SocketException) { await Task.Delay(100, stop.Token); continue; }
                // The seal takes 28 bytes, and at least one plaintext byte must follow; anything
                // over 1200 bytes is ignored.
                var buffer = message.Buffer; if (buffer.Length < 29 || buffer.Length > 1200) continue;
                // Sequence 0 is never sent, and a number already seen is a replay.
                var sequence = BinaryPrimitives.ReadUInt64BigEndian(buffer.AsSpan(4, 8)); if (sequence == 0 || received.Contains(sequence)) continue;
                // Numbers more than 8192 below the highest accepted are dropped, matching the
                // window kept in received.
                if (highest > 8192 && sequence < highest - 8192) continue;
                var plain = new byte[buffer.Length - 28];
                try { using var aes = new LegacyAesGcm(receiveKey, 16); aes.Decrypt(buffer.AsSpan(0, 12), buffer.AsSpan(28), buffer.AsSpan(12, 16), plain); }
                catch (CryptographicException) { continue; }
                // Sequences are recorded only after decryption succeeds, so datagrams that fail to
                // open never enter the window.
                received.Add(sequence); highest = Math.Max(highest, sequence);
                if (received.Count > 8192) received.RemoveWhere(x => x < highest - 8192);
                // A ping is answered by switching its type to 2 and returning the same number to
                // the sending address. A pong matching the latest probe makes its sender the peer.
                if (plain[0] == 1 && plain.Length == 9) { plain[0] = 2; await Send(plain, message.RemoteEndPoint, stop.Token); }
                else if (plain[0] == 2 && plain.Length == 9 && BinaryPrimitives.ReadInt64BigEndian(plain.AsSpan(1)) == Interlocked.Read(ref probeValue)) { peer = message.RemoteEndPoint; Interlocked.Exchange(ref lastPong, Compat.TickCount64); }
                else if (plain[0] == 4 && host && plain.Length == 9)
                {
                    var assembly = BinaryPrimitives.ReadInt64BigEndian(plain.AsSpan(1));
                    // Completes the pending TrySend only when the acknowledged frame number is the
                    // one being sent.
                    if (assembly == Interlocked.Read(ref sending)) Volatile.Read(ref delivered)?.TrySetResult(assembly);
                }
                else if (plain[0] == 3 && !host && plain.Length >= 34)
                {
                    var id = BinaryPrimitives.ReadInt64BigEndian(plain.AsSpan(1, 8));
                    var index = BinaryPrimitives.ReadUInt16BigEndian(plain.AsSpan(9, 2));
                    var parts = BinaryPrimitives.ReadUInt16BigEndian(plain.AsSpan(11, 2));
                    var size = BinaryPrimitives.ReadInt32BigEndian(plain.AsSpan(13, 4));
                    // Chunks of already delivered frames are dropped, as are chunks whose header
                    // does not add up. The part count must equal the size split into 1100-byte
                    // pieces, and the payload must be exactly that part's length.
                    if (id <= lastComplete || size <= 0 || size > MaxFrame || parts != (size + Chunk - 1) / Chunk || index >= parts || plain.Length - 33 != Math.Min(Chunk, size - index * Chunk)) continue;
                    if (id != assemblyId)
                    {
                        // A newer frame number replaces the half-built frame; an older one is
                        // ignored.
                        if (id < assemblyId) continue;
                        assemblyId = id; assembly = new byte[size]; pieces = new bool[parts]; ticket = plain.AsSpan(17, 16).ToArray(); count = 0; assemblyAt = Compat.TickCount64;
                    }
                    // Each chunk must match the current frame's size, part count and id, arrive
                    // within 1 second of that frame's first chunk, and not repeat a part already
                    // stored.
                    if (assembly == null || pieces == null || ticket == null || assembly.Length != size || pieces.Length != parts || !plain.AsSpan(17, 16).SequenceEqual(ticket) || Compat.TickCount64 - assemblyAt > 1000 || pieces[index]) continue;
                    plain.AsSpan(33).CopyTo(assembly.AsSpan(index * Chunk));
                    pieces[index] = true; count++;
                    if (count != parts) continue;
                    // The buffer is handed off and the assembly cleared; lastComplete then rejects
                    // further chunks of this frame.
                    var image = assembly; assembly = null; pieces = null; lastComplete = id;
                    SetRoute("Directa cifrada (P2P)");
                    frame?.Invoke(new("frame", Id: Compat.ToHex(ticket!), Data: image!, Size: id));
                    // The acknowledgement carries the frame number and goes to the address the
                    // final chunk came from.
                    var ack = new byte[9]; ack[0] = 4; BinaryPrimitives.WriteInt64BigEndian(ack.AsSpan(1), id); await Send(ack, message.RemoteEndPoint, stop.Token);
                    message = default;
                }
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or SocketException)
        {
            SetRoute("VPS");
        }
    }
    public void Dispose()
    {
        // Only the first call cancels the loops and closes the socket; later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stop.Cancel(); udp?.Dispose();
    }
}
