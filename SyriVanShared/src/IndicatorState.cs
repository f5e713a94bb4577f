/*
 * Holds shared rules for the status indicator, nine-digit client IDs, random passwords and
 * transfer percentages, as pure functions and immutable records.
 */
namespace SyriVan.Shared;

public sealed record IndicatorState(IndicatorTone Color, string Text);

public static class AvailabilityDisplay
{
    /// <summary>
    /// Checks flags in a fixed order: an active session wins over a pending one, availability picks
    /// green or red only once confirmed, and otherwise presence just chooses the gray text.
    /// </summary>
    public static IndicatorState Resolve(bool active, bool pending, bool confirmed, bool available, bool presence) =>
        active
            ? new(IndicatorTone.Green, "Sesión remota activa")
            : pending
                ? new(IndicatorTone.Gray, "Conectando con el equipo remoto…")
                : confirmed
                    ? available
                        ? new(IndicatorTone.Green, "En línea · listo para recibir conexiones")
                        : new(IndicatorTone.Red, "No disponible para recibir conexiones")
                    : new(IndicatorTone.Gray, presence
                        ? "Conectado al servidor · verificando disponibilidad"
                        : "Estado sin confirmar · comprobando servidor…");
}

public static class ClientIdentity
{
    public static bool ValidId(string id) => id.Length == 9 && id.All(Compatibility.Compat.IsAsciiDigit);
    public static string Normalize(string id) => id.Replace(" ", "").Trim();
    /// <summary>
    /// Prefixes zeros to a six-digit ID, so 123456 becomes 000123456; anything else is returned
    /// unchanged.
    /// </summary>
    public static string Migrate(string id) => id.Length == 6 && id.All(Compatibility.Compat.IsAsciiDigit) ? "000" + id : id;
    public static string Format(string id) => ValidId(id) ? $"{id[..3]} {id[3..6]} {id[6..]}" : id;
    /// <summary>
    /// The range 100000000 up to but not including 1000000000 always gives nine digits with no
    /// leading zero.
    /// </summary>
    public static string NewId() => Compatibility.Compat.RandomInt(100000000, 1000000000).ToString();
    public static string NewPassword()
    {
        string value;
        do
        {
            // Draws six characters and retries until they include a lowercase letter and a digit.
            value = new string(Enumerable.Range(0, 6).Select(_ => "abcdefghijklmnopqrstuvwxyz0123456789"[Compatibility.Compat.RandomInt("abcdefghijklmnopqrstuvwxyz0123456789".Length)]).ToArray());
        }
        while (!value.Any(Compatibility.Compat.IsAsciiLetterLower) || !value.Any(Compatibility.Compat.IsAsciiDigit));
        return value;
    }
}

public sealed record TransferProgress(bool Sending, long Bytes, long Total, string Phase, bool Finished = false, bool Failed = false, bool Active = true, string? TransferId = null)
{
    /// <summary>
    /// Caps at 99 until finished without failure, so 200 of 200 bytes still shows 99; a zero total
    /// shows 0.
    /// </summary>
    public int Percent => Finished && !Failed ? 100 : Total > 0 ? (int)Compatibility.Compat.Clamp(100.0 * Bytes / Total, 0, 99) : 0;
}
