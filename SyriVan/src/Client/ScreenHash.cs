/*
 * Reads a bitmap's pixels as tightly packed 32-bit ARGB rows, either into a byte array or into a
 * SHA-256 hash. Both lock the whole image read-only in that format and copy only each row's
 * visible bytes, so the result depends on the pixels alone and not on row padding.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace SyriVan.Client;

internal static class ScreenHash
{
    public static byte[] Pixels(Bitmap image, byte[]? buffer = null)
    {
        var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            int length = image.Width * image.Height * 4;
            // A caller's buffer is reused only at exactly width by height by 4 bytes, 8,294,400
            // for 1920x1080; any other buffer is ignored and a new array returned.
            var expanded = buffer is not null && buffer.Length == length ? buffer : new byte[length];
            int row = image.Width * 4;
            // A stride equal to the row width means no padding, so one bulk copy covers the image.
            if (data.Stride == row)
            {
                Marshal.Copy(data.Scan0, expanded, 0, length);
            }
            else
            {
                for (int y = 0; y < image.Height; y++) Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), expanded, y * row, row);
            }
            return expanded;
        }
        finally { image.UnlockBits(data); }
    }

    public static byte[] Compute(Bitmap image)
    {
        var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // One row buffer is reused for every line, so the hash skips stride padding without
            // allocating per row.
            var row = new byte[image.Width * 4];
            for (int y = 0; y < image.Height; y++)
            {
                Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                hasher.AppendData(row);
            }
            return hasher.GetHashAndReset();
        }
        finally { image.UnlockBits(data); }
    }
}
