namespace SyriVan.Tests;

public class RulesTests
{
    [Fact]
    public void InputGuardOnlyInjectsForFreshTickets()
    {
        long now = 10_000;
        var log = new List<string>();
        // The clock is injected, so ticket age is driven by hand through now.
        using var guard = new InputGuard(p => log.Add(p.Text!), () => log.Add("release"), () => now);
        var ticket = guard.FrameTicket();
        Assert.True(guard.Apply(new("input", ticket, "move")));
        // At exactly 2000 ms after issue the ticket is still accepted. One millisecond more and it
        // is refused.
        now += 2000;
        guard.Tick();
        Assert.True(guard.Apply(new("input", ticket, "key")));
        now++;
        guard.Tick();
        Assert.False(guard.Apply(new("input", ticket, "left")));
        Assert.False(guard.Apply(new("input", "desconocido", "left")));
        Assert.True(guard.Apply(new("input", null, "release")));
        // A clock that runs backwards to before the ticket's issue time also invalidates it.
        now -= 5000;
        Assert.False(guard.Apply(new("input", ticket, "move")));
        // Only move and key are injected. Everything after the ticket ages out ends as a release.
        Assert.Equal(new[] { "move", "key", "release", "release", "release", "release", "release" }, log);
    }

    /// A sender whose first send waits for Gate; Sent lists the Text of each packet sent.
    static (InputSender Sender, List<string> Sent, TaskCompletionSource<bool> Gate) Sender()
    {
        var sent = new List<string>();
        var gate = new TaskCompletionSource<bool>();
        // The first send blocks on the gate, so one packet stays in flight while later ones queue
        // behind it.
        return (new InputSender(async (p, _) => { lock (sent) sent.Add(p.Text!); await gate.Task; }, () => { }, default), sent, gate);
    }

    static void Until(List<string> sent, int count) => Assert.True(SpinWait.SpinUntil(() => { lock (sent) return sent.Count >= count; }, 5000));

    static void Input(InputSender sender, params string[] kinds) { foreach (var kind in kinds) sender.Enqueue(new("input", null, kind)); }

    [Fact]
    public void InputSenderReleasesInsteadOfLateOrOverflowingInput()
    {
        // Older than 500 ms: turned into a release, and what queued behind it is dropped.
        var (late, lateSent, lateGate) = Sender();
        // move is in flight; key and left then wait past the 500 ms limit. key comes out as a
        // release and left is dropped.
        Input(late, "move"); Until(lateSent, 1);
        Input(late, "key", "left");
        Thread.Sleep(600);
        lateGate.SetResult(true); Until(lateSent, 2);
        Input(late, "wheel"); Until(lateSent, 3);
        Assert.Equal(new[] { "move", "release", "wheel" }, lateSent);
        // A full queue (64) drops everything and owes a release.
        var (full, fullSent, fullGate) = Sender();
        Input(full, "move"); Until(fullSent, 1);
        // 65 entries overflow the 64-slot queue.
        Input(full, Enumerable.Repeat("key", 65).ToArray());
        fullGate.SetResult(true); Until(fullSent, 2);
        Input(full, "wheel"); Until(fullSent, 3);
        Assert.Equal(new[] { "move", "release", "wheel" }, fullSent);
        // Clear drops what is queued.
        var (clear, clearSent, clearGate) = Sender();
        Input(clear, "move"); Until(clearSent, 1);
        // Clear runs between key and left, so only key is lost.
        Input(clear, "key"); clear.Clear(); Input(clear, "left");
        clearGate.SetResult(true); Until(clearSent, 2);
        Assert.Equal(new[] { "move", "left" }, clearSent);
        // A failing send is reported.
        var failed = new ManualResetEventSlim();
        // The send always throws, so the failure callback must fire.
        using var broken = new InputSender((_, _) => throw new IOException(), failed.Set, default);
        Input(broken, "move");
        Assert.True(failed.Wait(5000));
        // Deconstructed tuples cannot take using, so these are disposed by hand.
        late.Dispose(); full.Dispose(); clear.Dispose();
    }

    [Fact]
    public void RelayProfileNamesEveryMissingField()
    {
        // This profile holds the smallest valid key (16 characters) and a 64-character hex
        // fingerprint. Mixed case is accepted.
        var good = new RelayProfile("relay.example", 443, new string('k', 16), new string('A', 63) + "f");
        good.Validate();
        // Each profile is refused: a blank or placeholder host, a port outside 1..65535, a key
        // under 16 or over 256 characters, a key holding '|' or a newline, or a fingerprint that
        // is short or not hex.
        Assert.All(new[]
        {
            good with { Host = " " }, good with { Host = "configurar.example" }, good with { Port = 0 }, good with { Port = 65536 },
            good with { RelayKey = new string('k', 15) }, good with { RelayKey = new string('k', 257) }, good with { RelayKey = new string('k', 16) + "|" },
            good with { RelayKey = new string('k', 16) + "\n" }, good with { CertificateSha256 = new string('A', 63) }, good with { CertificateSha256 = new string('G', 64) },
        }, profile => Assert.Throws<IOException>(profile.Validate));
        // An all-empty profile lists every missing field in one message.
        Assert.Contains(": IP o dominio, puerto, RelayKey interna, huella del certificado.",
            Assert.Throws<IOException>(new RelayProfile("", 0, "", "").Validate).Message);
    }

    [Fact]
    public void ClientIdentityFormatsMigratesAndGenerates()
    {
        // Only 9-character IDs are grouped in threes; other lengths come back unchanged.
        Assert.Equal(("123 456 789", "12345678"), (ClientIdentity.Format("123456789"), ClientIdentity.Format("12345678")));
        // A 6-digit numeric ID is left-padded with zeros to 9. Non-numeric and other lengths pass
        // through.
        Assert.Equal(("000123456", "12345a", "1234567"), (ClientIdentity.Migrate("123456"), ClientIdentity.Migrate("12345a"), ClientIdentity.Migrate("1234567")));
        // Exactly nine ASCII digits are required; a non-ASCII Unicode digit is refused.
        Assert.All(new[] { "12345678", "1234567890", "12345678a", "12345678\u0669" }, id => Assert.False(ClientIdentity.ValidId(id)));
        // The generators are random, so they are sampled 50 times.
        for (var i = 0; i < 50; i++)
        {
            // New IDs never start with 0.
            Assert.Matches("^[1-9][0-9]{8}$", ClientIdentity.NewId());
            Assert.Matches("^(?=.*[a-z])(?=.*[0-9])[a-z0-9]{6}$", ClientIdentity.NewPassword());
        }
    }

    [Fact]
    public void ResumeGrantsOnlyServeTheirOwnPairWithinADay()
    {
        var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var scope = new string('c', 64);
        // Expiry at 24 h 5 min ahead is accepted; the 24 h 6 min variant below is not.
        var grant = new ResumeGrant(new string('a', 32), new string('B', 64), "111111111", "222222222", scope, now.AddHours(24).AddMinutes(5), "unattended");
        Assert.True(grant.Valid("111111111", "222222222", scope, now));
        // Any mismatch in pair, scope or mode fails. Other failures are a bad ticket or secret, or
        // expiry at or beyond the cap.
        Assert.All(new[]
        {
            grant with { Ticket = new string('g', 32) }, grant with { Secret = new string('b', 63) }, grant with { Host = "333333333" },
            grant with { Viewer = "333333333" }, grant with { Scope = new string('d', 64) }, grant with { ExpiresUtc = now },
            grant with { ExpiresUtc = now.AddHours(24).AddMinutes(6) }, grant with { Mode = "resume" },
        }, g => Assert.False(g.Valid("111111111", "222222222", scope, now)));
        // A host that is not a valid 9-digit ID fails even when it matches.
        Assert.False((grant with { Host = "12345" }).Valid("12345", "222222222", scope, now));
        var waiting = new ResumeWaiting { Grant = grant, Awaiting = true, RetryAfterUtc = now };
        // Offering needs the matching viewer and scope, the first flag true and the second false,
        // and a time at or after RetryAfterUtc.
        Assert.True(waiting.CanOffer("222222222", scope, now, true, false));
        Assert.Equal(new[] { false, false, false, false }, new[]
        {
            waiting.CanOffer("222222222", scope, now, false, false), waiting.CanOffer("222222222", scope, now, true, true),
            waiting.CanOffer("222222222", scope, now.AddSeconds(-1), true, false), waiting.CanOffer("333333333", scope, now, true, false),
        });
        waiting.Awaiting = false;
        Assert.False(waiting.CanOffer("222222222", scope, now, true, false));
    }

    [Fact]
    public void AvailabilityDisplayResolvesInPriorityOrder()
    {
        var expected = new[] { "Green Sesión remota", "Gray Conectando", "Green En línea", "Red No disponible", "Gray Conectado al servidor", "Gray Estado sin confirmar" };
        var states = new[]
        {
            AvailabilityDisplay.Resolve(true, true, true, false, false), AvailabilityDisplay.Resolve(false, true, true, true, true),
            AvailabilityDisplay.Resolve(false, false, true, true, false), AvailabilityDisplay.Resolve(false, false, true, false, true),
            AvailabilityDisplay.Resolve(false, false, false, true, true), AvailabilityDisplay.Resolve(false, false, false, true, false),
        };
        // Only the prefix is compared, so the text may carry more after it.
        Assert.Equal(expected, states.Select((s, i) => $"{s.Color} {s.Text}".Substring(0, expected[i].Length)));
    }
}
