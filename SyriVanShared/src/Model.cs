/*
 * Defines the message record, the length-framed wire format and the setup of a relay connection.
 * Wire writes each packet as a 4-byte big-endian length followed by either JSON or, for a frame
 * carrying image data, a layout tagged 0xA5 that holds a JSON header and the raw bytes; reading
 * reverses this and enforces the same size cap. A semaphore serializes sends, and file-data
 * packets can be held back through PauseData. RelayConnection validates a profile, connects over
 * TCP, pins the server certificate by SHA-256 and sends a role line, and a client waits for a
 * pairing reply before the TLS stream is wrapped in a Wire. Disposing a Wire cancels ClosedToken,
 * which aborts pending operations in both directions.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using SyriVan.Compatibility;

namespace SyriVan.Shared;

/// <summary>
/// One record carries every message kind, and Type decides which fields matter. With default
/// JsonSerializer options, byte arrays become Base64 strings, which is why SendCore gives frame
/// images a binary path.
/// </summary>
public sealed record Packet(
    string Type,
    string? Id = null,
    string? Text = null,
    byte[]? Data = null,
    int X = 0,
    int Y = 0,
    int Code = 0,
    bool Down = false,
    long Size = 0,
    byte[]? Binary = null);

public static class Protocol
{
    /// <summary>
    /// 8 MiB (8,388,608 bytes) caps the whole framed message when sending and the length prefix
    /// accepted when receiving.
    /// </summary>
    public const int MaxMessage = 8 * 1024 * 1024;
    /// <summary>Login version both sides must speak; SessionAuth compares it exactly.</summary>
    public const string Version = "2.5";
    /// <summary>
    /// The key is derived with PBKDF2-SHA256 over 150,000 iterations to 32 bytes, then passed to
    /// Compat.Hmac over the nonce followed by the UTF-8 request; the finally block zeroes it even
    /// if the HMAC throws.
    /// </summary>
    public static byte[] Proof(string password, byte[] salt, byte[] nonce, string request)
    {
        var key = Compat.Pbkdf2(password, salt, 150_000, HashAlgorithmName.SHA256, 32);
        try { return Compat.Hmac(key, [.. nonce, .. System.Text.Encoding.UTF8.GetBytes(request)]); }
        finally { Compat.ZeroMemory(key); }
    }
    public static string Secret(int bytes = 32) => Compat.ToHex(Compat.RandomBytes(bytes));
}

public sealed class Wire : IDisposable
{
    private static readonly TimeSpan InactivityTimeout = TimeSpan.FromSeconds(45);
    private Stream stream;
    /// <summary>
    /// Cancelled only in Dispose and linked into every Send and Receive, so closing from either
    /// direction aborts the other.
    /// </summary>
    private readonly CancellationTokenSource closed = new();
    private int disposed;
    /// <summary>
    /// Lets only one message's length prefix and body be written at a time, so concurrent senders
    /// never interleave bytes on the stream.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly object pauseLock = new();
    /// <summary>
    /// Non-null while data is paused; file-data sends await its Task before writing.
    /// </summary>
    private TaskCompletionSource<bool>? resume;

    public Wire(Stream stream)
    {
        this.stream = stream;
    }

    /// Signalled when this physical secure connection is closed.
    public CancellationToken ClosedToken => closed.Token;

    /// <summary>
    /// Repeated pauses share one completion source. Resuming completes it and releases every
    /// waiter, and RunContinuationsAsynchronously keeps those waiters from running inside the lock
    /// on the caller's thread.
    /// </summary>
    public void PauseData(bool paused)
    {
        lock (pauseLock)
        {
            if (paused) resume ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
            else
            {
                var current = resume;
                resume = null;
                current?.TrySetResult(true);
            }
        }
    }

    private Task? PausedTask()
    {
        lock (pauseLock)
            return resume?.Task;
    }

    private static bool IsFileData(Packet packet) => packet.Type is
        "fileOffer" or "clipboardText" or "pullRequest" or "pullChunk" or "pullEnd";

    /// <summary>
    /// Closure or disposal of the wire becomes an IOException with a reconnect message, while
    /// cancellation through the caller's own token propagates unchanged.
    /// </summary>
    public async Task Send(Packet packet, CancellationToken ct = default)
    {
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(ct, closed.Token);
        try { await SendCore(packet, operation.Token).ConfigureAwait(false); }
        catch (Exception ex) when (!ct.IsCancellationRequested &&
            (ex is ObjectDisposedException || ex is OperationCanceledException && closed.IsCancellationRequested))
        {
            throw new IOException("La conexión remota se cerró. Reconecta y vuelve a copiar los archivos.", ex);
        }
    }

    private async Task SendCore(Packet packet, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        byte[] data;
        // Images already have a compact binary representation. Send them as
        // their own length-prefixed binary payload instead of Base64 inside JSON.
        if (packet.Type == "frame" && packet.Data is not null)
        {
            // The header is the packet with Data removed, so its JSON holds only metadata.
            var header = JsonSerializer.SerializeToUtf8Bytes(packet with { Data = null });
            // The 5L keeps the sum in long arithmetic. Example: a 200-byte header and a
            // 1,000,000-byte image give 1,000,205 bytes: byte 0 is 0xA5, bytes 1–4 hold 200, bytes
            // 5–204 are JSON, and the rest is the image.
            if (header.Length + 5L + packet.Data.Length > Protocol.MaxMessage)
                throw new IOException("Imagen demasiado grande.");
            data = new byte[5 + header.Length + packet.Data.Length];
            data[0] = 0xA5;
            BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(1, 4), header.Length);
            header.CopyTo(data, 5);
            packet.Data.CopyTo(data, 5 + header.Length);
        }
        else
        {
            data = JsonSerializer.SerializeToUtf8Bytes(packet);
        }
        if (data.Length > Protocol.MaxMessage) throw new IOException("Mensaje demasiado grande.");
        // A file-data packet waits for any pause, takes the gate, then checks again because a
        // pause may have started in between. If one did, it releases the gate and waits again, so
        // it never holds the gate while paused and other packets can still be sent.
        while (true)
        {
            if (IsFileData(packet))
            {
                var paused = PausedTask();
                if (paused is not null) await paused.WaitAsync(ct).ConfigureAwait(false);
            }
            await gate.WaitAsync(ct).ConfigureAwait(false);
            if (!IsFileData(packet) || PausedTask() is null) break;
            gate.Release();
        }
        try
        {
            ct.ThrowIfCancellationRequested();
            var length = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
            try
            {
                await WriteProgress(length, ct).ConfigureAwait(false);
                await WriteProgress(data, ct).ConfigureAwait(false);
            }
            catch
            {
                // A failed write can leave the stream partway through a message, so the wire is
                // disposed rather than reused, which also cancels ClosedToken for the receiving
                // side.
                Dispose();
                throw;
            }
        }
        finally { gate.Release(); }
    }

    private async Task WriteProgress(byte[] data, CancellationToken ct)
    {
        // Each write of at most 16 kB gets its own 45 s inactivity deadline,
        // so slow connections still make progress within the deadline.
        const int chunk = 16 * 1024;
        // Each 16 kB slice gets its own deadline. Only a deadline expiry, not the caller's
        // cancellation, becomes an IOException.
        for (int offset = 0; offset < data.Length; offset += chunk)
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(InactivityTimeout);
            try {
                await stream.WriteAsync(data.AsMemory(offset, Math.Min(chunk, data.Length - offset)), deadline.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (deadline.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                throw new IOException("La conexión dejó de enviar datos durante 45 segundos.", ex);
            }
        }
    }

    /// <summary>
    /// No inactivity deadline applies here, because ReadProgress calls ReadAsync directly when
    /// session is false.
    /// </summary>
    public Task<Packet?> Receive(CancellationToken ct = default) => ReceivePacket(false, ct);

    /// Every read of a session gets a 45 s inactivity deadline, so a
    /// no-progress connection to a dead peer fails instead of waiting
    /// indefinitely.
    public Task<Packet?> ReceiveSession(CancellationToken ct = default) => ReceivePacket(true, ct);

    /// <summary>
    /// Both a clean end of stream and any failure dispose the wire. The caller's cancellation is
    /// rethrown with its token, and disposal or cancellation through closed becomes an IOException.
    /// </summary>
    private async Task<Packet?> ReceivePacket(bool session, CancellationToken ct)
    {
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(ct, closed.Token);
        try
        {
            var packet = await ReceiveCore(session, operation.Token).ConfigureAwait(false);
            if (packet is null) Dispose();
            return packet;
        }
        catch (Exception ex)
        {
            Dispose();
            if (ct.IsCancellationRequested)
                throw new OperationCanceledException(ct);
            if (ex is ObjectDisposedException or OperationCanceledException)
                throw new IOException("La conexión remota se cerró. Reconecta y vuelve a copiar los archivos.", ex);
            throw;
        }
    }

    private async Task<int> ReadProgress(Memory<byte> target, bool session, CancellationToken ct)
    {
        if (!session)
            return await stream.ReadAsync(target, ct).ConfigureAwait(false);

        // A new deadline is created for each ReadAsync call, so any read that returns bytes
        // restarts the 45 s window.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            deadline.CancelAfter(InactivityTimeout);
            return await stream.ReadAsync(target, deadline.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (deadline.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new IOException("La conexión dejó de recibir datos durante 45 segundos.", ex);
        }
    }

    /// <summary>
    /// Fills the target with reads of at most 64 kB each. A zero-byte read here means the peer
    /// vanished partway through a message, so it is an error rather than a clean close.
    /// </summary>
    private async Task ReadRemaining(Memory<byte> target, bool session, CancellationToken ct)
    {
        int offset = 0;
        while (offset < target.Length)
        {
            int count = await ReadProgress(
                target.Slice(offset, Math.Min(64 * 1024, target.Length - offset)),
                session,
                ct).ConfigureAwait(false);
            if (count == 0) throw new EndOfStreamException("La conexión remota se interrumpió durante la transferencia.");
            offset += count;
        }
    }

    private async Task<Packet?> ReceiveCore(bool session, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var header = new byte[4];
        // The first byte is read alone: zero bytes there is a clean close between messages and
        // yields null, while an end of stream later is an error.
        if (await ReadProgress(header.AsMemory(0, 1), session, ct).ConfigureAwait(false) == 0) return null;
        await ReadRemaining(header.AsMemory(1), session, ct).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        // The upper bound limits the allocation below before any body bytes are read.
        if (length is < 2 or > Protocol.MaxMessage) throw new IOException("Longitud de mensaje inválida.");
        var data = new byte[length];
        await ReadRemaining(data, session, ct).ConfigureAwait(false);
        // A JSON-serialized record always begins with '{', so a leading 0xA5 marks the binary
        // frame layout.
        if (data[0] == 0xA5)
        {
            if (data.Length < 6) throw new IOException("Imagen truncada.");
            var headerLength = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(1, 4));
            // The header may be 2 to 4096 bytes and must fit after the 5-byte prefix; the
            // remaining bytes become Data and may be empty.
            if (headerLength is < 2 or > 4096 || headerLength > data.Length - 5)
                throw new IOException("Cabecera de imagen inválida.");
            var imageHeader = JsonSerializer.Deserialize<Packet>(data.AsSpan(5, headerLength));
            if (imageHeader?.Type != "frame") throw new IOException("Tipo de imagen inválido.");
            return imageHeader with { Data = data.AsSpan(5 + headerLength).ToArray() };
        }
        // A JSON null literal deserializes to null and is rejected here.
        return JsonSerializer.Deserialize<Packet>(data) ?? throw new IOException("Paquete vacío.");
    }
    public void Dispose()
    {
        // Interlocked makes disposal run once, even when the failure paths of Send and Receive
        // both call it.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        try
        {
            // Wake a blocked opposite-direction Send/Receive immediately before
            // releasing the shared TLS stream itself.
            closed.Cancel();
        }
        finally
        {
            stream.Dispose();
        }
    }
}

public sealed record RelayProfile(string Host, int Port, string RelayKey, string CertificateSha256)
{
    /// <summary>
    /// Collects every problem before throwing, so a single message lists them all. '|' and line
    /// breaks are excluded from RelayKey because it is sent inside a '|'-separated,
    /// newline-terminated line, and the fingerprint must be 64 hex characters, one SHA-256 digest.
    /// </summary>
    public void Validate()
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(Host) || Host.Contains("CONFIGURAR", StringComparison.OrdinalIgnoreCase))
            errors.Add("IP o dominio");
        if (Port is < 1 or > 65535)
            errors.Add("puerto");
        if (string.IsNullOrEmpty(RelayKey) || RelayKey.Length is < 16 or > 256 || RelayKey.IndexOfAny(['|', '\r', '\n']) >= 0)
            errors.Add("RelayKey interna");
        if (string.IsNullOrEmpty(CertificateSha256) || CertificateSha256.Length != 64 ||
            !CertificateSha256.All(Compat.IsAsciiHexDigit))
            errors.Add("huella del certificado");
        if (errors.Count > 0)
            throw new IOException("Perfil incompleto o inválido: " + string.Join(", ", errors) +
                ". Ejecuta Publish-Windows7.ps1 y abre el EXE de dist/Client-Win7-x86 o x64.");
    }
}

public sealed class RelayConnection : IDisposable
{
    private readonly TcpClient tcp;
    public Wire Wire { get; }
    private RelayConnection(TcpClient tcp, SslStream ssl)
    {
        this.tcp = tcp;
        Wire = new Wire(ssl);
    }
    public static async Task<RelayConnection> Open(RelayProfile profile, string role, string id, CancellationToken ct)
    {
        profile.Validate();
        if (role is not ("AGENT" or "CLIENT") || !ClientIdentity.ValidId(id)) throw new IOException("ID inválido.");
        // The connect, the TLS handshake and the login exchange all share one 20 s deadline linked
        // to ct.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            tcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            await tcp.ConnectAsync(profile.Host, profile.Port, deadline.Token);
            var pin = Compat.FromHex(profile.CertificateSha256);
            // Acceptance depends only on the SHA-256 of the raw certificate matching the pinned
            // fingerprint under a fixed-time comparison; the policy-errors argument is not
            // consulted.
            var ssl = new SslStream(tcp.GetStream(), false, (_, cert, _, _) => cert is not null &&
                Compat.FixedTimeEquals(Compat.Sha256(cert.GetRawCertData()), pin));
            try
            {
                await Compat.Authenticate(ssl, profile.Host, deadline.Token);
                await Lines.Write(ssl, $"{role}|{id}|{profile.RelayKey}", deadline.Token);
                // Only a client waits for the relay's reply: "PAIRED" succeeds, "OFFLINE" gets its
                // own message, and any other text is shown as given.
                if (role == "CLIENT")
                {
                    var pairingResponse = await Lines.Read(ssl, deadline.Token);
                    if (pairingResponse != "PAIRED")
                        throw new IOException(pairingResponse == "OFFLINE"
                            ? "Equipo no disponible u ocupado."
                            : "RelayServer rechazó la conexión: " + pairingResponse);
                }
                return new RelayConnection(tcp, ssl);
            }
            catch
            {
                // On a handshake failure the TLS stream is disposed here and the TCP client in the
                // outer catch; on success the RelayConnection owns both.
                ssl.Dispose();
                throw;
            }
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }
    public void Dispose() { Wire.Dispose(); tcp.Dispose(); }
}

public static class Lines
{
    public static Task Write(Stream stream, string text, CancellationToken ct = default)
        => stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(text + "\n"), ct).AsTask();

    /// <summary>
    /// Reads one byte at a time so nothing past the newline is taken from the stream, leaving the
    /// framed data after it for Wire. Returns the line without its LF or trailing CR; a line longer
    /// than 4096 bytes throws, and an early end of stream makes ReadExactlyAsync throw.
    /// </summary>
    public static async Task<string> Read(Stream stream, CancellationToken ct = default)
    {
        using var memory = new MemoryStream();
        var one = new byte[1];
        do
        {
            await stream.ReadExactlyAsync(one, ct);
            if (one[0] == 10) return System.Text.Encoding.UTF8.GetString(memory.ToArray()).TrimEnd('\r');
            memory.WriteByte(one[0]);
        } while (memory.Length <= 4096);
        throw new IOException("Cabecera demasiado grande.");
    }
}
