using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
namespace SyriVan.Client;

public sealed partial class DeferredReadStream
{
    /// <summary>
    /// The first read waits for the download (the prefetch of the next entry starts meanwhile); a
    /// short count means the end of the file.
    /// </summary>
    public void Read(byte[] buffer, int count, nint read)
    {
        int total = ReadCore(buffer, count);
        // A zero pointer means the caller does not want the count.
        if (read != 0) Marshal.WriteInt32(read, total);
    }

    private int ReadCore(byte[] buffer, int count)
    {
        lock (gate)
        {
            if (file == null)
            {
                // The download task is taken before the prefetch starts, so the next entry
                // downloads while this one is awaited.
                var download = path.Get();
                prefetch?.Invoke();
                file = new FileStream(download.GetAwaiter().GetResult(), FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            // position is the logical position that Seek moves without touching the file. It is
            // applied again before every read.
            file.Position = position;
            int total = 0;
            // This loops until count bytes are read or the file ends. A short total is how callers
            // detect the end.
            for (int n; total < count && (n = file.Read(buffer, total, count - total)) > 0;) total += n;
            position += total;
            return total;
        }
    }

    public void Seek(long offset, int origin, nint newPosition)
    {
        long target;
        lock (gate)
        {
            target = origin switch
            {
                0 => offset,
                1 => position + offset,
                2 => size + offset,
                _ => throw new COMException("Origen no válido", unchecked((int)0x80030001)),
            };
            // Only negative targets are refused. A position past the end is kept, and later reads
            // there return 0 bytes.
            if (target < 0) throw new COMException("Posición no válida", unchecked((int)0x80030019));
            position = target;
        }
        if (newPosition != 0) Marshal.WriteInt64(newPosition, target);
    }

    public void CopyTo(IStream target, long count, nint read, nint written)
    {
        var buffer = new byte[128 << 10];
        long totalRead = 0, totalWritten = 0;
        // The target writes its byte count into these 4 bytes. It is reset to 0 before each write,
        // so a target that does not report counts as 0.
        var wrote = Marshal.AllocHGlobal(4);
        try
        {
            // The int cast is safe because each request is capped at the 131072-byte buffer.
            for (int n; totalRead < count && (n = ReadCore(buffer, (int)Math.Min(buffer.Length, count - totalRead))) > 0;)
            {
                totalRead += n;
                Marshal.WriteInt32(wrote, 0);
                target.Write(buffer, n, wrote);
                totalWritten += Marshal.ReadInt32(wrote);
            }
        }
        finally { Marshal.FreeHGlobal(wrote); }
        if (read != 0) Marshal.WriteInt64(read, totalRead);
        if (written != 0) Marshal.WriteInt64(written, totalWritten);
    }
}
