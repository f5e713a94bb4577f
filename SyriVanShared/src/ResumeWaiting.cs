/*
 * Holds a viewer's pending resume: its name, reason, grant and retry time, which CanOffer reads.
 */
namespace SyriVan.Shared;

/// <summary>Estado compartido de un visor replegado durante una restauración.</summary>
public sealed class ResumeWaiting
{
    public string Name { get; set; } = "";
    public string Reason { get; set; } = "interrupted";
    public ResumeGrant? Grant { get; set; }
    public bool Awaiting { get; set; }
    public DateTime RetryAfterUtc { get; set; }
    /// <summary>
    /// Grant is dereferenced only after the earlier checks pass, so Awaiting must not be true while
    /// Grant is null.
    /// </summary>
    public bool CanOffer(string viewer, string scope, DateTime now, bool available, bool alreadyConnected) =>
        Awaiting && available && !alreadyConnected && RetryAfterUtc <= now &&
        Grant!.Valid(Grant.Host, viewer, scope, now);
}
