namespace SyriVan.Client;

/// <summary>
/// Timing shared by the client side: a pending pointer move is sent at most once every 16 ms, which
/// is about 60 per second.
/// </summary>
internal static class ClientPolicy
{
    /// <summary>How often RemoteView sends the pending pointer move.</summary>
    internal const int PointerIntervalMs = 16;
}

internal static class ComputerIndicator
{
    /// <summary>A round state light of the given colour on a transparent square.</summary>
    internal static Bitmap IconBitmap(Color color, int size)
    {
        // ARGB keeps the corners outside the circle transparent.
        var bitmap = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        using var brush = new SolidBrush(color);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The margin is a fifth of the size and at least 1 pixel. For size 24 it is 4, so the
        // light is 16 pixels across.
        var margin = Math.Max(1, size / 5);
        graphics.FillEllipse(brush, margin, margin, size - 2 * margin, size - 2 * margin);
        return bitmap;
    }
}

internal static class IndexedScreen
{
    /// <summary>
    /// An 8-bit indexed copy of the region of 32-bit pixels when it holds at most 256 colours,
    /// otherwise null.
    /// </summary>
    internal static Bitmap? Create(byte[] pixels, int strideWidth, Rectangle region)
    {
        var palette = new Dictionary<int, byte>();
        var indices = new byte[region.Width * region.Height];
        for (var y = 0; y < region.Height; y++)
            for (var x = 0; x < region.Width; x++)
            {
                // The offset counts pixels times 4 bytes, so strideWidth is a width in pixels, not
                // bytes. Alpha is forced to opaque so that pixels which differ only in the top
                // byte share one palette entry.
                var color = BitConverter.ToInt32(pixels, ((region.Y + y) * strideWidth + region.X + x) * 4) | unchecked((int)0xFF000000);
                if (!palette.TryGetValue(color, out var index))
                {
                    // The 257th distinct colour gives up, and the caller must fall back to another
                    // format.
                    if (palette.Count == 256) return null;
                    palette[color] = index = (byte)palette.Count;
                }
                indices[y * region.Width + x] = index;
            }
        var bitmap = new Bitmap(region.Width, region.Height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
        var entries = bitmap.Palette;
        foreach (var pair in palette) entries.Entries[pair.Value] = Color.FromArgb(pair.Key);
        // Palette hands back a copy, so the edited entries only take effect once it is assigned
        // back.
        bitmap.Palette = entries;
        var data = bitmap.LockBits(new Rectangle(0, 0, region.Width, region.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, bitmap.PixelFormat);
        // Rows are copied one at a time because the bitmap's stride is padded, while indices is
        // packed at region.Width per row.
        try { for (var y = 0; y < region.Height; y++) System.Runtime.InteropServices.Marshal.Copy(indices, y * region.Width, data.Scan0 + y * data.Stride, region.Width); }
        finally { bitmap.UnlockBits(data); }
        return bitmap;
    }
}
