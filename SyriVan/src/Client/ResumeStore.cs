/*
 * Keeps resume grants this machine issued as host and grants it holds as viewer in one
 * ResumeState, saved through the persist delegate after every change. Open stores it in a file
 * under IdentityStore.Root, passing the bytes through IdentityStore.Protect with true on write and
 * false on read. All reads and changes take the gate lock, so the lists are never seen mid-update.
 */
using SyriVan.Shared;
using System.Security.Cryptography;
using System.Text.Json;

namespace SyriVan.Client;

internal sealed class ResumeState
{
    public string HostCredentialStamp { get; set; } = "";
    public List<ResumeGrant> Hosted { get; set; } = new();
    public List<ResumeWaiting> Viewed { get; set; } = new();
}

internal sealed class ResumeStore
{
    private readonly Action<byte[]> persist;
    private ResumeState state;
    private readonly object gate = new();

    internal ResumeStore(Action<byte[]> persist, byte[]? restored = null)
    {
        this.persist = persist;
        // A JSON null document throws instead of yielding an empty state; malformed JSON throws
        // from the serializer.
        state = restored is null ? new() : JsonSerializer.Deserialize<ResumeState>(restored) ?? throw new IOException("Estado de continuación vacío.");
    }

    internal static ResumeStore Open()
    {
        string file = Path.Combine(IdentityStore.Root, "session-continuation.dat");
        Directory.CreateDirectory(IdentityStore.Root);
        return new(bytes =>
        {
            // Writing a temporary file first leaves the existing file untouched if the write
            // fails.
            File.WriteAllBytes(file + ".tmp", IdentityStore.Protect(bytes, true));
            SyriVan.Compatibility.Compat.ReplaceFile(file + ".tmp", file);
        }, File.Exists(file) ? IdentityStore.Protect(File.ReadAllBytes(file), false) : null);
    }

    private void Save() => persist(JsonSerializer.SerializeToUtf8Bytes(state));

    /// <summary>
    /// The stamp hashes both credentials as a JSON array, which keeps the pair boundary, so
    /// ("ab","c") and ("a","bc") differ; a changed pair wipes every hosted grant, an unchanged one
    /// skips the save.
    /// </summary>
    internal void UpdateHostCredentials(string unattended, string emergency)
    {
        using var sha = SHA256.Create();
        string stamp = SyriVan.Compatibility.Compat.ToHex(sha.ComputeHash(JsonSerializer.SerializeToUtf8Bytes(new[] { unattended, emergency })));
        lock (gate)
        {
            if (state.HostCredentialStamp == stamp) return;
            state.HostCredentialStamp = stamp;
            state.Hosted.Clear();
            Save();
        }
    }

    internal ResumeGrant Issue(string host, string viewer, string scope, string mode, DateTime now)
    {
        lock (gate)
        {
            // Clearing first keeps at most one hosted grant, valid for 24 hours from the given
            // time.
            var grant = new ResumeGrant(Protocol.Secret(16), Protocol.Secret(32), host, viewer, scope, now.AddHours(24), mode);
            state.Hosted.Clear();
            state.Hosted.Add(grant);
            Save();
            return grant;
        }
    }

    internal ResumeGrant? FindHost(string ticket, string viewer, string host, string scope, DateTime now)
    {
        lock (gate) return state.Hosted.FirstOrDefault(x => x.Ticket == ticket && x.Valid(host, viewer, scope, now));
    }

    internal void RevokeHost(string? ticket = null)
    {
        // A null ticket removes every hosted grant.
        lock (gate) { state.Hosted.RemoveAll(x => ticket is null || x.Ticket == ticket); Save(); }
    }

    internal void Track(ResumeGrant grant, string name)
    {
        lock (gate)
        {
            // Each host keeps one entry and expired ones go; the new entry is added last so the
            // cap keeps it, and with fewer than 30 entries Skip gets a negative count and keeps
            // all.
            state.Viewed.RemoveAll(x => x.Grant.Host == grant.Host);
            state.Viewed.RemoveAll(x => x.Grant.ExpiresUtc <= DateTime.UtcNow);
            state.Viewed.Add(new() { Grant = grant, Name = name });
            // The list is capped at 30 entries, keeping the newest ones since new entries are
            // appended.
            state.Viewed = state.Viewed.Skip(state.Viewed.Count - 30).ToList();
            Save();
        }
    }

    internal void Waiting(string host, string reason)
    {
        // Unknown hosts are ignored without saving; a known one is marked awaiting and becomes due
        // in 3 seconds.
        lock (gate)
        {
            var item = state.Viewed.FirstOrDefault(x => x.Grant.Host == host);
            if (item is null) return;
            item.Awaiting = true;
            item.Reason = reason;
            item.RetryAfterUtc = DateTime.UtcNow.AddSeconds(3);
            Save();
        }
    }

    internal void RemoveViewer(string host) { lock (gate) { state.Viewed.RemoveAll(x => x.Grant.Host == host); Save(); } }

    internal void RetryLater(string host)
    {
        lock (gate)
        {
            var item = state.Viewed.FirstOrDefault(x => x.Grant.Host == host);
            if (item is null) return;
            // Pushes the next attempt 10 seconds out.
            item.RetryAfterUtc = DateTime.UtcNow.AddSeconds(10);
            Save();
        }
    }

    internal ResumeWaiting[] Pending(string viewer, string scope, DateTime now)
    {
        // Passing each grant's own host makes the host test pass by itself, leaving viewer, scope
        // and expiry to decide.
        lock (gate) return state.Viewed.Where(x => x.Awaiting && x.Grant.Valid(x.Grant.Host, viewer, scope, now)).ToArray();
    }

    internal void Recover(string viewer, string scope, DateTime now)
    {
        // Drops viewer grants no longer valid for this viewer, scope and time, marks the rest
        // awaiting with retries 5 seconds out, and keeps only hosted grants still valid for the
        // scope.
        lock (gate)
        {
            state.Viewed.RemoveAll(x => !x.Grant.Valid(x.Grant.Host, viewer, scope, now));
            foreach (var x in state.Viewed) { x.Awaiting = true; x.RetryAfterUtc = now.AddSeconds(5); }
            state.Hosted.RemoveAll(x => !x.Valid(x.Host, x.Viewer, scope, now));
            Save();
        }
    }

    internal void Clear() { lock (gate) { state = new(); Save(); } }
}
