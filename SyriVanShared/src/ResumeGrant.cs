using System.Security.Cryptography;
using System.Text;

namespace SyriVan.Shared;

/// <summary>
/// Autoriza una restauración automática sin conservar la clave del equipo. El
/// servidor regenera esta prueba con su clave actual y el visor con el secreto
/// temporal; un cambio de contraseña invalida el cliente sin conservarla a disco.
/// </summary>
public sealed record ResumeGrant(string Ticket, string Secret, string Host, string Viewer,
    string Scope, DateTime ExpiresUtc, string Mode)
{
    public static bool Hex(string? value, int length) => value is not null && value.Length == length
        && value.All(Uri.IsHexDigit);
    /// <summary>
    /// The expiry must be in the future and no more than 24 hours 5 minutes ahead, which allows a
    /// little clock skew; resume itself is not an accepted stored mode, so a grant cannot chain.
    /// </summary>
    public bool Valid(string host, string viewer, string scope, DateTime now) =>
        Hex(Ticket, 32) && Hex(Secret, 64) && Host == host && Viewer == viewer && Scope == scope
        && ClientIdentity.ValidId(host ?? "") && ClientIdentity.ValidId(viewer ?? "")
        && Hex(scope, 64) && ExpiresUtc > now && ExpiresUtc <= now.AddHours(24).AddMinutes(5)
        && Mode is "random" or "unattended" or "emergency";

    /// <summary>No identifica el servidor ni su clave; sólo evita reutilizar un grant en otro relay.</summary>
    public static string ProfileScope(RelayProfile profile)
    {
        using var hash = SHA256.Create();
        // Host case and pin case are normalised first, so "Relay.Example" and "relay.example" give
        // the same 64-hex scope.
        return SyriVan.Compatibility.Compat.ToHex(hash.ComputeHash(
            Encoding.UTF8.GetBytes(profile.Host.ToLowerInvariant() + "|" + profile.Port + "|" +
            profile.CertificateSha256.ToUpperInvariant() + "|" + profile.RelayKey)));
    }
}
