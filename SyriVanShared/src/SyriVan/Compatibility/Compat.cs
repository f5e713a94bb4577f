/*
 * Provides shared helpers for timing, ASCII checks, cryptographic randomness, hex, hashing and key
 * derivation, file replacement, endpoint parsing, and cancellable socket and stream calls. Calls
 * that take no token are made cancellable by racing them against the token in WaitAsync, and for
 * sockets and streams also by closing or disposing the object when the token fires, which leaves
 * that object unusable. UDP receives share one pending read per client through a weak table keyed
 * by the client. LegacyAesGcm runs AES-GCM through BouncyCastle, keeping the 16-byte tag apart
 * from the ciphertext.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;

namespace SyriVan.Compatibility;

public static class Compat
{
    /// <summary>
    /// Converts the Stopwatch timestamp to milliseconds through a double, giving a monotonic value
    /// rather than wall time.
    /// </summary>
    public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
    public static bool IsAsciiDigit(char c) => c is >= '0' and <= '9';
    public static bool IsAsciiLetterLower(char c) => c is >= 'a' and <= 'z';
    public static bool IsAsciiHexDigit(char c) => IsAsciiDigit(c) || c is >= 'a' and <= 'f' or >= 'A' and <= 'F';
    public static byte[] RandomBytes(int size)
    {
        var value = new byte[size];
        using var random = RandomNumberGenerator.Create();
        random.GetBytes(value);
        return value;
    }
    public static void RandomFill(Span<byte> bytes) => RandomBytes(bytes.Length).AsSpan().CopyTo(bytes);
    public static int RandomInt(int max) => RandomInt(0, max);
    /// <summary>
    /// Uses rejection sampling: values at or above limit are redrawn so the accepted count is a
    /// multiple of range and every result is equally likely. For range 36, uint.MaxValue % 36 is 3,
    /// so limit is 4294967292 and only the top four values are redrawn. An empty or inverted range
    /// throws.
    /// </summary>
    public static int RandomInt(int min, int max)
    {
        if (min >= max) throw new ArgumentOutOfRangeException(nameof(max));
        var range = checked((uint)((long)max - min));
        var limit = uint.MaxValue - uint.MaxValue % range;
        uint value;
        do value = BitConverter.ToUInt32(RandomBytes(4), 0); while (value >= limit);
        return checked((int)(min + (long)(value % range)));
    }
    /// <summary>
    /// BitConverter yields pairs like 0A-FF; removing the dashes gives uppercase 0AFF.
    /// </summary>
    public static string ToHex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
    public static byte[] FromHex(string value)
    {
        // Accepts either letter case but rejects odd lengths and non-hex characters, so 0aFF
        // decodes to 0x0A, 0xFF while abc throws.
        if (value.Length % 2 != 0 || !value.All(IsAsciiHexDigit)) throw new FormatException("Hexadecimal inválido.");
        var result = new byte[value.Length / 2];
        for (var i = 0; i < result.Length; i++) result[i] = Convert.ToByte(value.Substring(i * 2, 2), 16);
        return result;
    }
    public static byte[] Sha256(byte[] bytes) { using var sha = SHA256.Create(); return sha.ComputeHash(bytes); }
    public static byte[] Hmac(byte[] key, ReadOnlySpan<byte> bytes) { using var hmac = new HMACSHA256(key); return hmac.ComputeHash(bytes.ToArray()); }
    public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName algorithm, int size)
    {
        using var derive = new Rfc2898DeriveBytes(password, salt, iterations, algorithm);
        return derive.GetBytes(size);
    }
    /// <summary>
    /// The loop runs over every byte whatever position differs; only a length difference returns
    /// early.
    /// </summary>
    public static bool FixedTimeEquals(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        if (a.Length != b.Length) return false;
        var difference = 0;
        for (var i = 0; i < a.Length; i++) difference |= a[i] ^ b[i];
        return difference == 0;
    }
    public static void ZeroMemory(Span<byte> bytes) => bytes.Clear();
    public static int Clamp(int v, int min, int max) => Math.Max(min, Math.Min(max, v));
    public static double Clamp(double v, double min, double max) => Math.Max(min, Math.Min(max, v));
    /// <summary>
    /// Paths of three characters or fewer stay untouched so roots such as C:\ or / keep their
    /// separator; longer paths lose all trailing separators.
    /// </summary>
    public static string TrimEndingDirectorySeparator(string path) => path.Length <= 3 ? path : path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    /// <summary>
    /// File.Replace needs an existing destination, so a plain move is used when there is none.
    /// </summary>
    public static void ReplaceFile(string temporary, string destination)
    {
        if (File.Exists(destination)) File.Replace(temporary, destination, null);
        else File.Move(temporary, destination);
    }
    public static bool TryParseEndpoint(string value, out IPEndPoint? endpoint)
    {
        endpoint = null;
        var split = value.LastIndexOf(':');
        if (split <= 0 || !IPAddress.TryParse(value[..split], out var address) || !int.TryParse(value[(split + 1)..], out var port) || port is <= 0 or > 65535) return false;
        endpoint = new IPEndPoint(address, port);
        return true;
    }
    public static Task<IPAddress[]> Resolve(string host, CancellationToken ct) => Dns.GetHostAddressesAsync(host).WaitAsync(ct);
    /// <summary>
    /// Disposing the stream when the token fires breaks off a handshake in progress; the handshake
    /// uses TLS 1.2 only, sends no client certificates and skips revocation checks.
    /// </summary>
    public static async Task Authenticate(SslStream ssl, string host, CancellationToken ct)
    {
        using var cancel = ct.Register(ssl.Dispose);
        await ssl.AuthenticateAsClientAsync(host, null, SslProtocols.Tls12, false).WaitAsync(ct).ConfigureAwait(false);
    }
}

public static class CompatibilityExtensions
{
    // .NET Core 3.1 no expone UdpClient.ReceiveAsync(CancellationToken). Un objeto no
    // puede participar en dos lecturas UDP a la vez; una segunda con un CancellationToken
    // debe reutilizar la lectura pendiente, nunca crear otra sobre el mismo socket.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<UdpClient, UdpRead> udpReads = new();
    private sealed class UdpRead { public Task<UdpReceiveResult>? Pending; }
    public static bool Contains(this string s, string part, StringComparison comparison) => s.IndexOf(part, comparison) >= 0;
    public static bool StartsWith(this string s, char c) => s.Length > 0 && s[0] == c;
    public static bool EndsWith(this string s, char c) => s.Length > 0 && s[^1] == c;
    public static TValue? GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) => dictionary.TryGetValue(key, out var value) ? value : default;
    /// <summary>
    /// Races the task against a completion source signalled by the token; the task itself keeps
    /// running, and the continuation reads its later exception so a fault is observed.
    /// </summary>
    public static async Task<T> WaitAsync<T>(this Task<T> task, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var cancel = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var registration = ct.Register(() => cancel.TrySetResult(true));
        if (await Task.WhenAny(task, cancel.Task).ConfigureAwait(false) != task)
        {
            task.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            throw new OperationCanceledException(ct);
        }
        return await task.ConfigureAwait(false);
    }
    public static async Task WaitAsync(this Task task, CancellationToken ct) => await AsValue(task).WaitAsync(ct).ConfigureAwait(false);
    private static async Task<bool> AsValue(Task task) { await task.ConfigureAwait(false); return true; }
    /// <summary>
    /// A linked source cancels after the timeout; that cancellation becomes TimeoutException only
    /// when the caller's own token is not cancelled, so caller cancellation still surfaces as
    /// OperationCanceledException.
    /// </summary>
    public static async Task<T> WaitAsync<T>(this Task<T> task, TimeSpan timeout, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        try { return await task.WaitAsync(deadline.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new TimeoutException(); }
    }
    public static async Task WaitAsync(this Task task, TimeSpan timeout, CancellationToken ct) => await AsValue(task).WaitAsync(timeout, ct).ConfigureAwait(false);
    public static async Task ConnectAsync(this TcpClient tcp, string host, int port, CancellationToken ct)
    {
        // Closing the client when the token fires interrupts a connect through an overload that
        // takes no token.
        using var registration = ct.Register(tcp.Close);
        await tcp.ConnectAsync(host, port).WaitAsync(ct).ConfigureAwait(false);
    }
    public static async Task<UdpReceiveResult> ReceiveAsync(this UdpClient udp, CancellationToken ct)
    {
        var state = udpReads.GetOrCreateValue(udp);
        Task<UdpReceiveResult> pending;
        // Reuses a receive that is still pending so that only one read ever runs on the socket; a
        // cancelled caller leaves it for the next caller to pick up. Of callers that await the same
        // read, only the one that takes it returns its datagram; the others read again.
        while (true)
        {
            // Starts a socket read only when none is pending, so concurrent callers share one
            // read.
            lock (state) pending = state.Pending ?? (state.Pending = udp.ReceiveAsync());
            try
            {
                var result = await pending.WaitAsync(ct).ConfigureAwait(false);
                // If another caller already took this datagram, loop and wait on the next read
                // instead of returning it twice.
                lock (state) { if (!ReferenceEquals(state.Pending, pending)) continue; state.Pending = null; }
                return result;
            }
            finally { lock (state) if (pending.IsCompleted && ReferenceEquals(state.Pending, pending)) state.Pending = null; }
        }
    }
    // En .NET Core 3.1, esta sobre no acepta CancellationToken; envolvemos la
    // sobre existente sin añadir una segunda clase UDP paralela.
    public static Task<int> SendAsync(this UdpClient udp, byte[] bytes, IPEndPoint endpoint, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return udp.SendAsync(bytes, bytes.Length, endpoint).WaitAsync(ct);
    }
    public static async ValueTask<int> ReadAsync(this Stream stream, Memory<byte> target, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Reads into a temporary array for the array-based overload, then copies only the bytes
        // read into target; disposing on cancellation breaks off a read still waiting.
        var buffer = new byte[target.Length];
        using var registration = ct.Register(stream.Dispose);
        var read = await stream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false);
        buffer.AsMemory(0, read).CopyTo(target);
        return read;
    }
    public static ValueTask<int> ReadAsync(this Stream stream, byte[] target, CancellationToken ct) => stream.ReadAsync(target.AsMemory(), ct);
    public static async ValueTask WriteAsync(this Stream stream, ReadOnlyMemory<byte> bytes, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Copies the memory to an array for the array-based write and, like ReadAsync, disposes
        // the stream on cancellation.
        var buffer = bytes.ToArray();
        using var registration = ct.Register(stream.Dispose);
        await stream.WriteAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false);
    }
    public static ValueTask WriteAsync(this Stream stream, byte[] bytes, CancellationToken ct) => stream.WriteAsync((ReadOnlyMemory<byte>)bytes, ct);
    public static async Task ReadExactlyAsync(this Stream stream, Memory<byte> target, CancellationToken ct)
    {
        var read = 0;
        // A single read may return fewer bytes than asked, so it loops; a zero-byte read means the
        // stream ended early and throws.
        while (read < target.Length)
        {
            var count = await stream.ReadAsync(target[read..], ct).ConfigureAwait(false);
            if (count == 0) throw new EndOfStreamException();
            read += count;
        }
    }
    public static Task ReadExactlyAsync(this Stream stream, byte[] bytes, CancellationToken ct) => stream.ReadExactlyAsync(bytes.AsMemory(), ct);
    public static void Write(this Stream stream, byte[] bytes) => stream.Write(bytes, 0, bytes.Length);
}

/// <summary>
/// Keeps a private copy of the key, cleared by Dispose, and accepts only a 16-byte tag to match the
/// 128-bit MAC size given to BouncyCastle.
/// </summary>
public sealed class LegacyAesGcm : IDisposable
{
    private readonly byte[] key;
    public LegacyAesGcm(byte[] key, int tagSize)
    {
        if (tagSize != 16) throw new ArgumentException("GCM tag size");
        this.key = (byte[])key.Clone();
    }
    /// <summary>
    /// Builds a fresh cipher per call, so no state carries between calls. Encryption outputs
    /// ciphertext followed by the 16-byte tag; decryption expects that layout and outputs plaintext
    /// only. A tag mismatch clears the output and throws CryptographicException.
    /// </summary>
    private byte[] Transform(bool encrypt, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> input)
    {
        var cipher = new Org.BouncyCastle.Crypto.Modes.GcmBlockCipher(new Org.BouncyCastle.Crypto.Engines.AesEngine());
        cipher.Init(encrypt, new Org.BouncyCastle.Crypto.Parameters.AeadParameters(new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key), 128, nonce.ToArray()));
        var actualInput = input.ToArray();
        var output = new byte[cipher.GetOutputSize(actualInput.Length)];
        try
        {
            var copied = cipher.ProcessBytes(actualInput, 0, actualInput.Length, output, 0);
            cipher.DoFinal(output, copied);
            return output;
        }
        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException ex)
        {
            System.Array.Clear(output, 0, output.Length);
            throw new CryptographicException("Etiqueta GCM inválida.", ex);
        }
    }
    /// <summary>
    /// The first plain.Length bytes of the output are the ciphertext and the next 16 the tag.
    /// </summary>
    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plain, Span<byte> encrypted, Span<byte> tag)
    {
        var output = Transform(true, nonce, plain);
        output.AsSpan(0, plain.Length).CopyTo(encrypted);
        output.AsSpan(plain.Length, 16).CopyTo(tag);
    }
    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> encrypted, ReadOnlySpan<byte> tag, Span<byte> plain)
    {
        // BouncyCastle valida la etiqueta al finalizar; no expone plaintext
        // después de una falla.
        var input = new byte[encrypted.Length + tag.Length];
        // Rebuilds the ciphertext-then-tag layout that Transform expects when decrypting.
        encrypted.CopyTo(input);
        tag.CopyTo(input.AsSpan(encrypted.Length));
        Transform(false, nonce, input).AsSpan().CopyTo(plain);
    }
    public void Dispose() => Array.Clear(key, 0, key.Length);
}
