/*
 * Adds a cursor value in front of a frame image and removes it again. Unwrap leaves data without
 * the marker unchanged and gives it a default cursor.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SyriVan.Shared;

public static class FrameEnvelope
{
    public static byte[] Wrap(byte[] image, int cursor)
    {
        var data = new byte[8 + image.Length];
        data[0] = 65; data[1] = 90; data[2] = 70; data[3] = 56;
        BitConverter.GetBytes(cursor).CopyTo(data, 4);
        image.CopyTo(data, 8);
        return data;
    }

    public static byte[] Unwrap(byte[] data, out int cursor)
    {
        // This default stands when the data carries no envelope.
        cursor = 32512;
        if (data.Length < 4 || data[0] != 65 || data[1] != 90 || data[2] != 70 || data[3] != 56) return data;
        // With the marker present, at least one image byte must follow the 8-byte header.
        if (data.Length < 9) throw new IOException("Fotograma incompleto.");
        cursor = BitConverter.ToInt32(data, 4);
        var image = new byte[data.Length - 8];
        Array.Copy(data, 8, image, 0, image.Length);
        return image;
    }
}
