using System.Collections.Concurrent;
using SyriVan.Compatibility;

namespace SyriVan.Tests;

// UiDelivery.Context is static, so its test shares this class (tests in one class run in turn).
public class TransferTests
{
    static FileOffer Offer(params OfferedFile[] entries) => new(new string('a', 32), entries);
    static OfferedFile F(string name, long size = 1, bool directory = false) => new(name, size, directory);

    [Fact]
    public void FileOfferRules()
    {
        Assert.Equal(12, Offer(F("Dir", 0, true), F("dir/Sub", 0, true), F("DIR/sub/a.txt", 5), F("b", 7)).Validate());
        Assert.All(new[]
        {
            new FileOffer("abc", [F("a")]), new FileOffer(new string('g', 32), [F("a")]), Offer(), Offer(F("a"), F("A")),
            Offer(F(new string('x', 241))), Offer(F(" ")), Offer(F("a", -1)), Offer(F("d", 1, true)), Offer(F("x/y")), Offer(F("x", 0), F("x/y")),
        }.Concat(new[] { "..", "a.", "a ", "a:b", "a\\b", "a\tb", "nul.txt", "Com1", "lpt9.log" }.Select(name => Offer(F(name)))),
            offer => Assert.Throws<IOException>(() => offer.Validate()));
    }

    [Fact]
    public async Task OfferedFilesArePulledAndChecked()
    {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var file = Path.Combine(root, "carpeta", "datos.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var bytes = new byte[300_000];
        new Random(3).NextBytes(bytes);
        File.WriteAllBytes(file, bytes);
        var (a, b) = Loopback.Pair();
        var refused = new ConcurrentQueue<string>();
        // The session's receive loop: every file packet must be taken by Handle.
        async Task Pump(Wire wire, DeferredFiles files)
        {
            try { while (await wire.Receive() is { } packet) if (!await files.Handle(packet)) refused.Enqueue(packet.Type); }
            catch (IOException) { }
        }
        var sender = new DeferredFiles(a, Path.Combine(root, "a"), _ => { }, default);
        var receiver = new DeferredFiles(b, Path.Combine(root, "b"), _ => { }, default);
        var offered = new TaskCompletionSource<FileOffer>();
        var text = new TaskCompletionSource<string>();
        receiver.OfferReceived += offer => offered.TrySetResult(offer);
        receiver.TextReceived += value => text.TrySetResult(value);
        var pumps = Task.WhenAll(Pump(a, sender), Pump(b, receiver));
        try
        {
            await sender.OfferFiles([Path.GetDirectoryName(file)!]);
            var offer = await offered.Task.WaitAsync(TimeSpan.FromSeconds(10), default);
            Assert.Equal(new[] { "carpeta", "carpeta/datos.bin" }, offer.Entries.Select(x => x.Name));
            Assert.Equal(bytes, File.ReadAllBytes(await receiver.Fetch(offer, 1).WaitAsync(TimeSpan.FromSeconds(10), default)));
            await Assert.ThrowsAsync<IOException>(() => receiver.Fetch(offer, 0));
            // Changed after the offer: the sender refuses it and only the first download stays in the cache.
            File.WriteAllBytes(file, new byte[bytes.Length]);
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(1));
            await Assert.ThrowsAsync<IOException>(() => receiver.Fetch(offer, 1).WaitAsync(TimeSpan.FromSeconds(10), default));
            await sender.SendText("hola");
            Assert.Equal("hola", await text.Task.WaitAsync(TimeSpan.FromSeconds(10), default));
            Assert.Single(Directory.GetFiles(Path.Combine(root, "b"), "*", SearchOption.AllDirectories));
            Assert.Empty(refused);
        }
        finally
        {
            sender.Dispose(); receiver.Dispose(); a.Dispose(); b.Dispose();
            await pumps;
            Directory.Delete(root, true);
        }
    }

    sealed class ThreadContext : SynchronizationContext
    {
        public int Thread;
        public override void Post(SendOrPostCallback callback, object? state)
        {
            var thread = new Thread(() => callback(state));
            Thread = thread.ManagedThreadId;
            thread.Start();
        }
    }

    [Fact]
    public async Task UiDeliveryRunsHandlersOnTheContextAndFaultsWithTheirException()
    {
        var context = new ThreadContext();
        UiDelivery.Context = context;
        try
        {
            int ran = 0;
            await UiDelivery.Deliver<int>(value => ran = Thread.CurrentThread.ManagedThreadId + value, 0);
            Assert.Equal(context.Thread, ran);
            var failure = new InvalidOperationException();
            Assert.Same(failure, await Assert.ThrowsAsync<InvalidOperationException>(() => UiDelivery.Deliver<int>(_ => throw failure, 0)));
        }
        finally { UiDelivery.Context = null; }
    }
}
