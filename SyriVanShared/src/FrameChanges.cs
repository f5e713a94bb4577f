/*
 * Finds the changed area between two frames of 4-byte pixels and packs an encoded image of it
 * behind a four-byte marker and four ints. IsDelta tells these packets apart by that marker.
 */
using SyriVan.Compatibility;
using System.IO;
using System.Linq;
using System.Text;

namespace SyriVan.Shared;

public static class FrameChanges
{
    public readonly record struct Region(int X, int Y, int Width, int Height);

    public static Region Find(byte[] previous, byte[] current, int width, int height)
    {
        if (width < 1 || height < 1 || width > 4096 || height > 4096 || current.Length != (long)width * height * 4) throw new IOException("Dimensiones de imagen inválidas.");
        // With no usable previous frame, the whole frame is reported as changed.
        if (previous is null || previous.Length != current.Length) return new(0, 0, width, height);

        var minX = width;
        var maxX = -1;
        var minY = height;
        var maxY = -1;
        var stride = width * 4;
        for (var y = 0; y < height; y++)
        {
            var row = y * stride;
            // Unchanged rows are skipped with one span comparison before any per-pixel work.
            if (!current.AsSpan(row, stride).SequenceEqual(previous.AsSpan(row, stride)))
            {
                minY = Math.Min(minY, y);
                maxY = y;
                for (var x = 0; x < width; x++)
                {
                    var offset = row + x * 4;
                    if (current[offset] != previous[offset] || current[offset + 1] != previous[offset + 1] || current[offset + 2] != previous[offset + 2] || current[offset + 3] != previous[offset + 3])
                    {
                        minX = Math.Min(minX, x);
                        break;
                    }
                }
                // The right-edge scan stops at minX, so columns already known to lie left of the
                // box are not rechecked.
                for (var x = width - 1; x >= minX; x--)
                {
                    var offset = row + x * 4;
                    if (current[offset] != previous[offset] || current[offset + 1] != previous[offset + 1] || current[offset + 2] != previous[offset + 2] || current[offset + 3] != previous[offset + 3])
                    {
                        maxX = Math.Max(maxX, x);
                        break;
                    }
                }
            }
        }
        // maxX stays -1 only when no row differed, and the empty region means there is nothing to
        // send.
        if (maxX < 0) return new(0, 0, 0, 0);
        // The box is snapped outward to the 8-pixel grid with one extra block of margin and
        // clamped to the frame. For minX 20 this gives 8, and for maxX 20 it gives exclusive 32,
        // so the width is 24.
        minX = Math.Max(0, (minX / 8 - 1) * 8);
        minY = Math.Max(0, (minY / 8 - 1) * 8);
        maxX = Math.Min(width, (maxX / 8 + 2) * 8);
        maxY = Math.Min(height, (maxY / 8 + 2) * 8);
        return new(minX, minY, maxX - minX, maxY - minY);
    }

    public static byte[] Wrap(byte[] jpeg, int width, int height, int x, int y)
    {
        var data = new byte[20 + jpeg.Length];
        // Layout: a 4-byte marker, then width, height, x and y at offsets 4, 8, 12 and 16 in
        // BitConverter's platform byte order, then the JPEG from offset 20.
        data[0] = 65; data[1] = 90; data[2] = 70; data[3] = 55;
        BitConverter.GetBytes(width).CopyTo(data, 4);
        BitConverter.GetBytes(height).CopyTo(data, 8);
        BitConverter.GetBytes(x).CopyTo(data, 12);
        BitConverter.GetBytes(y).CopyTo(data, 16);
        jpeg.CopyTo(data, 20);
        return data;
    }

    public static bool IsDelta(byte[] bytes) => bytes.Length >= 4 && bytes[0] == 65 && bytes[1] == 90 && bytes[2] == 70 && bytes[3] == 55;
}
