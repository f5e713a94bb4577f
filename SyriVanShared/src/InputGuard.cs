/*
 * Lets input through only while frame tickets are fresh. Each ticket is valid for 2000 clock
 * units. An injected packet or Seen moves the release deadline to the ticket's time plus 2000.
 * Tick releases input once that deadline passes, Suspend drops all tickets, and Dispose shuts the
 * guard down for good.
 */
using SyriVan.Compatibility;

namespace SyriVan.Shared;

public sealed class InputGuard : IDisposable
{
    readonly Action<Packet> inject;
    readonly Action release;
    readonly object gate = new();
    readonly Func<long> now;
    readonly Dictionary<string, long> frames = [];
    bool closed;
    long expires;

    public InputGuard(Action<Packet> inject, Action release, Func<long>? clock = null)
    {
        this.inject = inject;
        this.release = release;
        now = clock ?? (static () => Compat.TickCount64);
    }
    public string FrameTicket()
    {
        lock (gate)
        {
            var current = now();
            // Tickets older than 2000 are removed each time a new one is issued.
            foreach (var stale in frames.Where(x => current - x.Value > 2000).Select(x => x.Key).ToArray()) frames.Remove(stale);
            var id = Protocol.Secret(16);
            frames[id] = current;
            return id;
        }
    }
    bool Fresh(string? id)
    {
        if (id is null || !frames.TryGetValue(id, out var sent)) return false;
        var age = now() - sent;
        // A negative age, meaning a ticket from the clock's future, is treated as stale.
        return age >= 0 && age <= 2000;
    }
    public void Seen(string? id) { lock (gate) if (!closed && Fresh(id)) expires = frames[id!] + 2000; }
    public bool Apply(Packet packet)
    {
        lock (gate)
        {
            if (closed) return false;
            // A "release" packet is honoured without a ticket.
            if (packet.Text == "release") { release(); expires = 0; return true; }
            // A stale or unknown ticket forces a release as well as refusing the packet.
            if (!Fresh(packet.Id)) { release(); return false; }
            expires = frames[packet.Id] + 2000;
            inject(packet);
            return true;
        }
    }
    public void Suspend() { lock (gate) { frames.Clear(); release(); expires = 0; } }
    /// <summary>
    /// A timeout releases input only when Tick runs.
    /// </summary>
    public void Tick() { lock (gate) if (!closed && now() > expires) { release(); expires = 0; } }
    public void Dispose() { lock (gate) { if (closed) return; closed = true; frames.Clear(); release(); } }
}
