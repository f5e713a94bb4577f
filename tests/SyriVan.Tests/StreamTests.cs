using Region = SyriVan.Shared.FrameChanges.Region;

namespace SyriVan.Tests;

public class StreamTests
{
    /// <summary>
    /// Each pass adds one large changed frame taking totalMs. The other two calls must not affect
    /// the runs.
    /// </summary>
    static void Observe(AdaptiveStream stream, int frames, double totalMs)
    {
        for (var i = 0; i < frames; i++)
        {
            stream.Observe(100_000, 10, totalMs, true, true);
            // Small or still frames leave the runs alone.
            stream.Observe(100, 10, 200, true, true);
            stream.Observe(100_000, 10, 200, true, false);
        }
    }

    [Fact]
    public void AdaptiveStreamFollowsDisplayAndFrameTimes()
    {
        var stream = new AdaptiveStream();
        // Starting values: quality 74, dimension 2240, interval 40 ms.
        stream.Observe(0, 0, 0, false, false);
        Assert.Equal((74, 2240, 40), (stream.Quality, stream.MaxDimension, stream.IntervalMilliseconds));
        Observe(stream, 7, 120);
        Observe(stream, 1, 40);
        // The single fast frame broke the slow run, so quality holds while the interval drops to
        // 33.
        Observe(stream, 7, 120);
        Assert.Equal((74, 2240, 33), (stream.Quality, stream.MaxDimension, stream.IntervalMilliseconds));
        // This eighth consecutive slow frame steps quality to 69 and dimension to 1920.
        Observe(stream, 1, 120);
        Assert.Equal((69, 1920), (stream.Quality, stream.MaxDimension));
        // A long fast run shortens the interval to 16 without raising quality.
        Observe(stream, 44, 20);
        Assert.Equal((69, 16), (stream.Quality, stream.IntervalMilliseconds));
        Observe(stream, 1 + 45 * 10, 20);
        Assert.Equal((90, 2560), (stream.Quality, stream.MaxDimension));
        // Ten such observations drop straight to 55 and 960.
        for (var i = 0; i < 10; i++) stream.Observe(0, 0, 0, false, true);
        Assert.Equal((55, 960), (stream.Quality, stream.MaxDimension));
    }

    [Fact]
    public void FrameChangesFindsTheChangedBoxOnAnEightPixelGrid()
    {
        // 64x32 pixels at 4 bytes each.
        var before = new byte[64 * 32 * 4];
        var after = (byte[])before.Clone();
        Assert.Equal(new Region(0, 0, 0, 0), FrameChanges.Find(before, after, 64, 32));
        // A missing or wrongly sized previous frame yields the whole frame.
        Assert.Equal(new Region(0, 0, 64, 32), FrameChanges.Find(null!, after, 64, 32));
        Assert.Equal(new Region(0, 0, 64, 32), FrameChanges.Find(new byte[4], after, 64, 32));
        // Changes at (17,5) and (20,6) sit in cell 16..24, 0..8. With one 8-pixel cell added on
        // each side and clamped to the frame, that gives x 8..32, y 0..16.
        after[(5 * 64 + 17) * 4 + 3] = 1;
        after[(6 * 64 + 20) * 4] = 1;
        Assert.Equal(new Region(8, 0, 24, 16), FrameChanges.Find(before, after, 64, 32));
        // (63,31) widens the box to x 8..64, y 0..32.
        after[(31 * 64 + 63) * 4] = 1;
        Assert.Equal(new Region(8, 0, 56, 32), FrameChanges.Find(before, after, 64, 32));
        Assert.Throws<IOException>(() => FrameChanges.Find(before, after, 64, 31));
        // A 4097-pixel width is refused even though the buffer matches.
        Assert.Throws<IOException>(() => FrameChanges.Find(before, new byte[4097 * 4], 4097, 1));
    }

    static byte[] Set(byte[] bytes, int at, int value)
    {
        bytes = (byte[])bytes.Clone();
        BitConverter.GetBytes(value).CopyTo(bytes, at);
        return bytes;
    }

    [Fact]
    public void FrameTilesReadRejectsBrokenPayloads()
    {
        // Offsets: marker 0, width 4, height 8, count 12, then x 16, y 20, length 24, image 28..30,
        // then x 31, y 35, length 39, image 43.
        var good = FrameTiles.Wrap(300, 200, [new(0, 0, [1, 2, 3]), new(128, 64, [4])]);
        // Refused: truncation, a zero marker, width or height, tile counts 0, 33 or more than
        // present, and tiles outside 300x200. Zero or mismatched lengths and trailing bytes are
        // refused too.
        Assert.All(new byte[][]
        {
            good.Take(3).ToArray(), good.Take(15).ToArray(), Set(good, 0, 0), Set(good, 4, 0), Set(good, 8, 4097), Set(good, 12, 0), Set(good, 12, 33),
            Set(good, 12, 3), good.Take(16).ToArray(), Set(good, 16, 300), Set(good, 20, -1), Set(good, 35, 200), Set(good, 24, 0),
            Set(good, 39, 2), [.. good, 0],
        }, bad => Assert.Throws<IOException>(() => FrameTiles.Read(bad)));
    }

    [Fact]
    public void FrameTilesFindsJoinedRunsShrunkToChangedPixels()
    {
        var before = new byte[300 * 300 * 4];
        var after = (byte[])before.Clone();
        Assert.Empty(FrameTiles.Find(before, after, 300, 300));
        foreach (var (x, y) in new[] { (5, 5), (200, 5), (5, 130), (250, 250), (299, 299) }) after[(y * 300 + x) * 4 + 1] = 9;
        // Bands 0 and 1 share one run of two tiles; band 2's last tile reaches the right edge.
        Assert.Equal(new[] { new Region(5, 5, 246, 246), new Region(299, 299, 1, 1) }, FrameTiles.Find(before, after, 300, 300));
        Assert.Throws<IOException>(() => FrameTiles.Find(before, after, 300, 299));
        // More than 32 regions become the whole frame.
        var wide = new byte[1152 * 1152 * 4];
        var checkered = (byte[])wide.Clone();
        // This marks 41 of 81 128-pixel tiles in a checkerboard, more than the 32-region cap.
        for (var tile = 0; tile < 81; tile += 2) checkered[(tile / 9 * 128 * 1152 + tile % 9 * 128) * 4] = 1;
        Assert.Equal(new[] { new Region(0, 0, 1152, 1152) }, FrameTiles.Find(wide, checkered, 1152, 1152));
    }
}
