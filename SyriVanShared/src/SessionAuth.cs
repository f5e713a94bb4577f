/*
 * Runs the challenge-response handshake between a host and a viewer over a Wire. The viewer sends
 * an incoming message with its id and "version|mode", adding a ticket and viewer id for resume.
 * The host answers with a 48-byte challenge of salt and nonce, and the viewer returns
 * Protocol.Proof of its password. The host compares that proof with each secret enabled for the
 * mode, then sends started with the matched mode, or reject. Both sides throw when access fails.
 */
using SyriVan.Compatibility;

namespace SyriVan.Shared;

/// <summary>Consolida las tres claves. `Random` se acepta por compatibilidad con el
/// paquete del equipo, pero ahora es el mismo secreto que `Unattended`.</summary>
public sealed record AccessCredentials(string Random, string? Unattended = null, string? Emergency = null);

public static class SessionAuth
{
    /// <summary>
    /// Emergency stays null, so this overload never accepts emergency mode.
    /// </summary>
    public static Task Host(Wire wire, string password, Func<bool> allowed, Action<bool> result, CancellationToken ct)
        => Host(wire, () => new AccessCredentials(password, password), allowed, result, ct);

    /// <summary>
    /// Random comes from password(false), with null turned into an empty string and so disabled;
    /// Unattended comes from password(true).
    /// </summary>
    public static Task Host(Wire wire, Func<bool, string> password, Func<bool> allowed,
        Action<bool> result, CancellationToken ct)
        => Host(wire, () => new AccessCredentials(password(false) ?? "", password(true)), allowed, result, ct);

    public static async Task Host(Wire wire, Func<AccessCredentials> credentials, Func<bool> allowed,
        Action<bool> result, CancellationToken ct, Action<string>? authenticated = null,
        Func<string, string, string?>? resumeKey = null)
    {
        var hello = await wire.Receive(ct);
        // The viewer's id must be exactly 32 characters; it is checked again on the proof.
        if (hello?.Type != "incoming" || hello.Id?.Length != 32 || hello.Text is null)
            throw new IOException("Cliente incompatible.");
        var fields = hello.Text.Split('|');
        // Resume needs exactly 4 fields, with a 32-digit hex ticket and a valid viewer id; other
        // modes need exactly 2, for example version|auto.
        if (fields.Length < 2 || fields[0] != Protocol.Version ||
            (fields[1] == "resume"
                ? fields.Length != 4 || !ResumeGrant.Hex(fields[2], 32) || !ClientIdentity.ValidId(fields[3])
                : fields.Length != 2 || fields[1] is not ("auto" or "random" or "unattended" or "emergency")))
            throw new IOException("Actualiza ambos clientes a 2.5.");
        // The 20-second limit covers everything after the hello, which waits on ct alone.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        // A blocked host refuses before reading credentials or sending a challenge.
        if (!allowed())
        {
            await wire.Send(new("reject", null, "Espera de seguridad."), timeout.Token);
            throw new UnauthorizedAccessException("Acceso temporalmente bloqueado.");
        }
        var credential = credentials();
        var candidates = new List<(string Mode, string Secret)>();
        // Empty secrets are skipped, so a disabled access can never match; auto tries random, then
        // unattended.
        if (fields[1] is "auto" or "random" && !string.IsNullOrEmpty(credential.Random)) candidates.Add(("random", credential.Random));
        if (fields[1] is "auto" or "unattended" && !string.IsNullOrEmpty(credential.Unattended))
            candidates.Add(("unattended", credential.Unattended));
        if (fields[1] == "emergency" && !string.IsNullOrEmpty(credential.Emergency))
            candidates.Add(("emergency", credential.Emergency!));
        if (fields[1] == "resume")
        {
            // When resumeKey returns null there are no candidates, yet the challenge is still sent
            // and the proof is refused.
            var resumeSecret = resumeKey?.Invoke(fields[2], fields[3]);
            if (resumeSecret is not null) candidates.Add(("resume", resumeSecret));
        }
        // Salt and nonce are new for each attempt; the viewer splits the 48 bytes at offset 16.
        var salt = Compat.RandomBytes(16);
        var nonce = Compat.RandomBytes(32);
        await wire.Send(new("challenge", hello.Id, fields[0], salt.Concat(nonce).ToArray()), timeout.Token);
        var answer = await wire.Receive(timeout.Token);
        // Comparar con todos los candidatos evita conservar cuál acceso coincidió.
        string? matched = null;
        // The first matching candidate wins: with the single-password overload both secrets are
        // equal, so auto reports random.
        foreach (var candidate in candidates)
        {
            var expected = Protocol.Proof(candidate.Secret, salt, nonce, hello.Id);
            if (answer?.Type == "proof" && answer.Id == hello.Id &&
                answer.Data?.Length == 32 && Compat.FixedTimeEquals(answer.Data, expected) &&
                matched is null)
                matched = candidate.Mode;
            Compat.ZeroMemory(expected);
        }
        bool valid = matched is not null;
        result(valid);
        await wire.Send(new(valid ? "started" : "reject", hello.Id, matched), timeout.Token);
        if (!valid) throw new UnauthorizedAccessException("Clave incorrecta o tipo de acceso deshabilitado.");
        authenticated?.Invoke(matched);
    }
    public static Task Viewer(Wire wire, string password, CancellationToken ct, bool unattended = false)
        => ViewerMode(wire, password, ct, unattended ? "unattended" : "random");

    public static async Task ViewerMode(Wire wire, string password, CancellationToken ct,
        string mode = "auto", string? ticket = null, string? viewer = null)
    {
        // Resume mode needs a 32-digit hex ticket and a valid viewer id before anything is sent.
        if (mode is not ("auto" or "random" or "unattended" or "emergency" or "resume") ||
            mode == "resume" && (!ResumeGrant.Hex(ticket, 32) || !ClientIdentity.ValidId(viewer ?? "")))
            throw new ArgumentException("Modo inválido.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(25));
        // Each attempt uses a new id, which the host must echo in both the challenge and the
        // result.
        string id = Protocol.Secret(16);
        await wire.Send(new("incoming", id, Protocol.Version + "|" + mode + (mode == "resume" ? "|" + ticket + "|" + viewer : "")), timeout.Token);
        // 2.5 es estricto: no se reutilizan identificadores ni intercambios anteriores.
        var challenge = await wire.Receive(timeout.Token);
        if (challenge?.Type != "challenge" || challenge.Id != id ||
            challenge.Text != Protocol.Version || challenge.Data?.Length != 48)
            throw new IOException("El equipo rechazó el acceso. Actualiza ambos clientes a 2.5.");
        // The first 16 challenge bytes are the salt and the remaining 32 are the nonce, matching
        // the host's layout.
        await wire.Send(new("proof", id, null,
            Protocol.Proof(password, challenge.Data.AsSpan(0, 16).ToArray(), challenge.Data.AsSpan(16).ToArray(), id)), timeout.Token);
        var result = await wire.Receive(timeout.Token);
        // In resume mode the host must also report resume as the matched mode; a start under any
        // other mode is refused.
        if (result?.Type != "started" || result.Id != id || mode == "resume" && result.Text != "resume")
            throw new UnauthorizedAccessException(mode == "resume"
                ? "La autorización de la sesión anterior ya no es válida. Conecta de nuevo con la contraseña actual."
                : "Clave incorrecta o tipo de acceso deshabilitado.");
    }
}
