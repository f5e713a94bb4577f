/*
 * Buffers input packets in a bounded channel of 64 slots, which a background task drains through
 * the supplied send delegate. A shared generation counter invalidates queued packets: Clear and
 * every enqueued "release" packet increment it, and the reader skips anything stored with an older
 * generation. A packet more than 500 ms old when dequeued is replaced by a clear plus a release
 * packet. When the channel is full, Enqueue sets a flag instead, and the reader sends a release
 * before handling its next item.
 */
using System.Threading.Channels;
using SyriVan.Compatibility;

namespace SyriVan.Shared;

/// Queues input packets, drops stale ones and sends a release when an event is late or the queue is full.
public sealed class InputSender : IDisposable
{
    private readonly CancellationTokenSource stop;
    private readonly Action failed;
    private int generation;
    private int closed;
    private int releasePending;
    private readonly Channel<(Packet Packet, long CreatedAt, int Generation)> queue =
        Channel.CreateBounded<(Packet Packet, long CreatedAt, int Generation)>(64);

    public InputSender(Func<Packet, CancellationToken, Task> send, Action failed, CancellationToken ct)
    {
        this.failed = failed;
        stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _ = Task.Run(async () =>
        {
            try
            {
                await foreach (var (packet, createdAt, queuedGeneration) in queue.Reader.ReadAllAsync(stop.Token))
                {
                    // The flag set by a full queue is checked only when some item is read, so the
                    // release goes out ahead of that item's generation check.
                    if (Interlocked.Exchange(ref releasePending, 0) != 0)
                        await send(new Packet("input", null, "release"), stop.Token).ConfigureAwait(false);
                    // A release bumps the generation as it is enqueued, so its own stored value is
                    // current while older packets fail this test. Example: a move is queued at 3,
                    // then a release makes it 4; the move is skipped and the release is sent.
                    if (queuedGeneration != Volatile.Read(ref generation))
                        continue;
                    if (Compat.TickCount64 - createdAt > 500)
                    {
                        Clear();
                        await send(new Packet("input", null, "release"), stop.Token).ConfigureAwait(false);
                    }
                    else await send(packet, stop.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Cancellation from Dispose or the caller's token ends the loop without a report;
                // any other exception except OutOfMemoryException calls failed once and stops
                // sending.
                if (!stop.IsCancellationRequested) failed();
            }
        });
    }

    public void Clear() => Interlocked.Increment(ref generation);

    public void Enqueue(Packet packet)
    {
        if (Volatile.Read(ref closed) != 0) return;
        var queuedGeneration = packet.Text == "release"
            ? Interlocked.Increment(ref generation)
            : Volatile.Read(ref generation);
        if (!queue.Writer.TryWrite((packet, Compat.TickCount64, queuedGeneration)))
        {
            Clear();
            Interlocked.Exchange(ref releasePending, 1);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref closed, 1) != 0) return;
        stop.Cancel();
        queue.Writer.TryComplete();
        stop.Dispose();
    }
}
