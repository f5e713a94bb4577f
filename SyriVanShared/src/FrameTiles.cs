/*
 * Splits a frame change into a few rectangular patches and serializes them. Find compares the
 * frames in 128-pixel bands, joins adjacent changed tiles into horizontal runs, and stacks runs
 * that share X and width with the run directly above. It then tightens each run to the pixels that
 * changed. Wrap writes the patches and Read parses them back. Read rejects any frame with more
 * than 32 patches, which matches the cap in Find.
 */
using SyriVan.Compatibility;
using System.IO;

namespace SyriVan.Shared;

public static class FrameTiles
{
    public sealed record Update(int Width, int Height, Patch[] Patches);
    public sealed record Patch(int X, int Y, byte[] Image);

    public static List<FrameChanges.Region> Find(byte[] previous, byte[] current, int width, int height)
    {
        if (width < 1 || height < 1 || width > 4096 || height > 4096 || previous.Length != (long)width * height * 4 || current.Length != previous.Length) throw new IOException("Dimensiones de regiones inválidas.");
        var regions = new List<FrameChanges.Region>();
        for (var y0 = 0; y0 < height; y0 += 128)
        {
            var h = Math.Min(128, height - y0);
            var start = -1;
            // The run is closed at the first unchanged tile or at the right edge, so it never
            // carries over into the next band.
            for (var x0 = 0; x0 <= width; x0 += 128)
            {
                var w = Math.Min(128, width - x0);
                var changed = false;
                if (x0 < width)
                    for (var y = y0; y < y0 + h && !changed; y++)
                        changed = !previous.AsSpan((y * width + x0) * 4, w * 4).SequenceEqual(current.AsSpan((y * width + x0) * 4, w * 4));
                if (changed && start < 0) start = x0;
                var end = !changed || x0 + w == width;
                if (start >= 0 && end)
                {
                    // If the current tile is unchanged, the run ends at its left edge. Changed
                    // tiles at 0 and 128 followed by an unchanged tile at 256 give a width of 256.
                    var stop = changed ? x0 + w : x0;
                    var region = new FrameChanges.Region(start, y0, stop - start, h);
                    // A run is merged only with one whose bottom touches this band's top and whose
                    // X and width match exactly.
                    var previousRegion = regions.FindLastIndex(a => a.X == region.X && a.Width == region.Width && a.Y + a.Height == y0);
                    if (previousRegion >= 0)
                    {
                        var a = regions[previousRegion];
                        regions[previousRegion] = new(a.X, a.Y, a.Width, a.Height + h);
                    }
                    else regions.Add(region);
                    // Past 32 regions the tiling is abandoned, and the whole frame is returned as
                    // one region.
                    if (regions.Count > 32) return [new(0, 0, width, height)];
                    start = -1;
                }
            }
        }
        for (var i = 0; i < regions.Count; i++)
        {
            var r = regions[i];
            // Min starts at the far edge and max at -1, so the first differing pixel sets all four
            // bounds.
            var minX = r.X + r.Width;
            var minY = r.Y + r.Height;
            var maxX = -1;
            var maxY = -1;
            for (var y = r.Y; y < r.Y + r.Height; y++)
                for (var x = r.X; x < r.X + r.Width; x++)
                {
                    var o = (y * width + x) * 4;
                    // Only the first three bytes of each pixel are compared, so a change in the
                    // fourth byte alone does not count.
                    if (previous[o] != current[o] || previous[o + 1] != current[o + 1] || previous[o + 2] != current[o + 2])
                    {
                        minX = Math.Min(minX, x); minY = Math.Min(minY, y); maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
                    }
                }
            // If no compared byte differs, the region keeps its tile-aligned bounds.
            if (maxX >= minX) regions[i] = new(minX, minY, maxX - minX + 1, maxY - minY + 1);
        }
        return regions;
    }

    public static bool IsTiles(byte[] bytes) => bytes.Length >= 4 && bytes[0] == 65 && bytes[1] == 90 && bytes[2] == 84 && bytes[3] == 56;

    public static byte[] Wrap(int width, int height, List<Patch> patches)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // BinaryWriter writes little-endian: marker, width, height, count, then x, y, length and
        // bytes for each patch.
        writer.Write(new byte[] { 65, 90, 84, 56 });
        writer.Write(width); writer.Write(height); writer.Write(patches.Count);
        foreach (var patch in patches) { writer.Write(patch.X); writer.Write(patch.Y); writer.Write(patch.Image.Length); writer.Write(patch.Image); }
        return stream.ToArray();
    }

    public static Update Read(byte[] bytes)
    {
        // 16 bytes covers the marker plus width, height and count.
        if (!IsTiles(bytes) || bytes.Length < 16 || bytes.Length > Protocol.MaxMessage) throw new IOException("Fotograma de regiones inválido.");
        using var stream = new MemoryStream(bytes, false);
        using var reader = new BinaryReader(stream);
        stream.Position = 4;
        var width = reader.ReadInt32(); var height = reader.ReadInt32(); var count = reader.ReadInt32();
        if (width is < 1 or > 4096 || height is < 1 or > 4096 || count is < 1 or > 32) throw new IOException("Límites de regiones inválidos.");
        var patches = new Patch[count];
        for (var i = 0; i < count; i++)
        {
            // Each patch needs 12 header bytes for x, y and length.
            if (stream.Length - stream.Position < 12) throw new IOException("Región truncada.");
            var x = reader.ReadInt32(); var y = reader.ReadInt32(); var length = reader.ReadInt32();
            // The length is checked against the bytes left, so ReadBytes cannot return a short
            // array.
            if (x < 0 || y < 0 || x >= width || y >= height || length < 1 || length > stream.Length - stream.Position) throw new IOException("Región inválida.");
            patches[i] = new(x, y, reader.ReadBytes(length));
        }
        // Trailing bytes after the last patch make the whole frame invalid.
        if (stream.Position != stream.Length) throw new IOException("Datos adicionales en el fotograma.");
        return new(width, height, patches);
    }
}
