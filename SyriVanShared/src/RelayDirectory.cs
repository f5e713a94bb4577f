/*
 * Opens relay connections over TLS that are trusted by certificate fingerprint, and runs three
 * kinds of request on them, each ending with profile.RelayKey. Presence holds one connection with
 * PRESENCE and a PING/PONG heartbeat, and reconnects after any failure. Available asks STATUS for
 * one id. Query sends one STATUSLIST for up to 30 ids, and against an older relay it falls back to
 * one Available call per id for up to 5 ids.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using SyriVan.Compatibility;

namespace SyriVan.Shared;

/// <summary>Presencia saliente y consultas al directorio del servidor remoto.</summary>
public static class RelayDirectory
{
    // La consulta múltiple es la fuente principal de todos los equipos visibles.
    // El comando unitario queda como compatibilidad para un acceso ya conocido.

    private static async Task<(TcpClient Tcp, SslStream Ssl)> Open(RelayProfile profile, CancellationToken ct)
    {
        TcpClient tcp = new() { NoDelay = true };
        // On success the caller owns and disposes both objects; on failure, each one created so
        // far is disposed here before rethrowing.
        try
        {
            // El certificado del relay puede cambiar I/P/dominio/puerto sin
            // perder la confianza; la huella debe seguir coincidiendo.
            await tcp.ConnectAsync(profile.Host, profile.Port, ct);
            var pin = Compat.FromHex(profile.CertificateSha256);
            // Chain and name errors are ignored: the certificate is accepted only when the SHA-256
            // of its raw bytes matches the pin decoded from CertificateSha256.
            var ssl = new SslStream(tcp.GetStream(), false,
                (_, cert, _, _) => cert is not null &&
                    Compat.FixedTimeEquals(Compat.Sha256(cert.GetRawCertData()), pin));
            try
            {
                await Compat.Authenticate(ssl, profile.Host, ct);
                return (tcp, ssl);
            }
            catch { ssl.Dispose(); throw; }
        }
        catch { tcp.Dispose(); throw; }
    }

    /// <summary>Conservación explícita del enlace del equipo.</summary>
    public static async Task Presence(RelayProfile profile, string id, CancellationToken ct,
        Action<bool>? changed = null)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Connecting, sending PRESENCE and reading READY share one 15-second limit per
                // attempt.
                deadline.CancelAfter(TimeSpan.FromSeconds(15));
                var (tcp, ssl) = await Open(profile, deadline.Token);
                using (tcp)
                using (ssl)
                {
                    await Lines.Write(ssl, "PRESENCE|" + id + "|" + profile.RelayKey, deadline.Token);
                    if (await Lines.Read(ssl, deadline.Token) != "READY")
                    {
                        // Any reply other than READY waits a minute before retrying, and the
                        // finally block still reports false.
                        await Task.Delay(60_000, ct);
                        continue;
                    }
                    changed?.Invoke(true);
                    while (!ct.IsCancellationRequested)
                    {
                        // The heartbeat sends PING every 5 seconds and allows 10 seconds for PONG;
                        // any other reply ends the session and leads to a reconnect.
                        await Task.Delay(TimeSpan.FromSeconds(5), ct);
                        using var pong = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        pong.CancelAfter(TimeSpan.FromSeconds(10));
                        await Lines.Write(ssl, "PING", pong.Token);
                        if (await Lines.Read(ssl, pong.Token) != "PONG") break;
                    }
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Network errors and timeouts are swallowed so the loop retries; only cancellation
                // of ct leaves the loop.
                if (ct.IsCancellationRequested) break;
            }
            finally { changed?.Invoke(false); }
            // Reintentar al final de la sesión liverada y durante fallos de red.
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
        }
    }
    public static async Task<bool> Available(RelayProfile profile, string id, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        var (tcp, ssl) = await Open(profile, deadline.Token);
        using (tcp)
        using (ssl)
        {
            await Lines.Write(ssl, "STATUS|" + id + "|" + profile.RelayKey, deadline.Token);
            var reply = await Lines.Read(ssl, deadline.Token);
            // Any other reply raises IOException instead of counting as offline.
            if (reply != "ONLINE" && reply != "OFFLINE")
                throw new IOException("El servidor no confirmó la disponibilidad: " + reply);
            return reply == "ONLINE";
        }
    }
    public static async Task<(Dictionary<string, string> States, bool Remote)> Query(
        RelayProfile profile, string[] ids, CancellationToken ct, bool legacyOnly = false)
    {
        if (ids.Length == 0) return ([], legacyOnly);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        if (!legacyOnly)
        {
            var (tcp, ssl) = await Open(profile, deadline.Token);
            using (tcp)
            using (ssl)
            {
                // Only the first 30 ids are sent: with 40 ids, the last 10 get no entry.
                await Lines.Write(ssl, "STATUSLIST|" + string.Join(",", ids.Take(30)) +
                    "|" + profile.RelayKey, deadline.Token);
                string line;
                // An IOException while the deadline is still running, such as the relay closing
                // the stream, marks an older relay; one raised after the deadline has fired
                // propagates.
                try { line = await Lines.Read(ssl, deadline.Token); }
                catch (IOException) when (!deadline.IsCancellationRequested) { line = "UNSUPPORTED"; }
                // A JSON object is the id-to-state map, with Remote false; a null result becomes
                // an empty map.
                if (line.StartsWith("{", StringComparison.Ordinal))
                    return (System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(line) ??
                            new(), false);
                if (line is not ("BADREQUEST" or "UNSUPPORTED"))
                    throw new IOException("Consulta de estado rechazada: " + line);
            }
        }
        // El relé anterior no conoce STATUSLIST.
        Dictionary<string, string> result = [];
        // The fallback opens one connection per id for at most 5 ids, all within the same
        // 15-second deadline, and any single failure aborts the whole query.
        foreach (var id in ids.Take(5))
            result[id] = await Available(profile, id, deadline.Token) ? "ONLINE" : "OFFLINE";
        return (result, true);
    }
}
