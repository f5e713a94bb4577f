using System.Buffers.Binary;
using System.Text.Json;

namespace SyriVan.Tests;

public class WireTests
{
    static async Task<byte[]> Sent(Packet packet)
    {
        var stream = new MemoryStream();
        await new Wire(stream).Send(packet);
        return stream.ToArray();
    }

    static Task<Packet?> Received(byte[] bytes) => new Wire(new MemoryStream(bytes)).Receive();

    /// A length prefix followed by the body; a frame body starts with 0xA5 and its header length.
    static byte[] Message(int length, byte[] body, int headerLength = -1)
    {
        // A frame body gains 5 bytes: the 0xA5 marker and a 4-byte big-endian header length.
        var bytes = new byte[4 + body.Length + (headerLength < 0 ? 0 : 5)];
        BinaryPrimitives.WriteInt32BigEndian(bytes, length);
        if (headerLength >= 0) { bytes[4] = 0xA5; BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(5), headerLength); }
        body.CopyTo(bytes, bytes.Length - body.Length);
        return bytes;
    }

    [Fact]
    public async Task FramesTravelAsBinaryAndOtherPacketsAsJson()
    {
        var (a, b) = Loopback.Pair();
        using (a) using (b)
        {
            var image = new byte[100_000];
            new Random(2).NextBytes(image);
            await a.Send(new("frame", "ticket", Data: image, Size: 7));
            await a.Send(new("pullChunk", "id", Binary: [0, 1, 255]));
            var frame = await b.Receive();
            Assert.Equal(("frame", "ticket", 7L), (frame!.Type, frame.Id, frame.Size));
            Assert.Equal(image, frame.Data);
            Assert.Equal([0, 1, 255], (await b.Receive())!.Binary);
            a.Dispose();
            // A peer that closes cleanly yields null, not an exception.
            Assert.Null(await b.Receive());
        }
        // The image follows the 0xA5 marker raw, not as Base64 inside the JSON.
        var bytes = await Sent(new("frame", Data: new byte[1000]));
        Assert.Equal(0xA5, bytes[4]);
        // Base64 alone would make 1000 bytes about 1336, so this range shows the image is raw.
        Assert.InRange(bytes.Length, 1000, 1200);
    }

    [Fact]
    public async Task MessageSizeLimitsHoldOnBothEnds()
    {
        var header = JsonSerializer.SerializeToUtf8Bytes(new Packet("frame")).Length;
        // The largest image that fits is MaxMessage less the 5-byte frame prefix and the JSON
        // header.
        var image = new byte[Protocol.MaxMessage - 5 - header];
        Assert.Equal(image.Length, (await Received(await Sent(new("frame", Data: image))))!.Data!.Length);
        var stream = new MemoryStream();
        await Assert.ThrowsAsync<IOException>(() => new Wire(stream).Send(new("frame", Data: new byte[image.Length + 1])));
        // Base64 grows binary by 4/3, so 3/4 of MaxMessage plus JSON overflows.
        await Assert.ThrowsAsync<IOException>(() => new Wire(stream).Send(new("pullChunk", Binary: new byte[Protocol.MaxMessage * 3 / 4])));
        // Refused sends write nothing.
        Assert.Equal(0, stream.Length);
        var ping = JsonSerializer.SerializeToUtf8Bytes(new Packet("ping"));
        // Refused: an unparsable body, a length over the limit or negative, a length longer than
        // the body, a header length outside the body, and a frame header holding a non-frame
        // packet.
        foreach (var bad in new[]
        {
            Message(1, [0]), Message(Protocol.MaxMessage + 1, []), Message(-1, []), Message(10, [1, 2, 3]),
            Message(5, [], 0), Message(20, new byte[15], 5000), Message(5 + ping.Length, ping, ping.Length),
        })
            await Assert.ThrowsAnyAsync<IOException>(() => Received(bad));
    }
}
