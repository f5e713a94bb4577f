using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Windows.Forms;
using SyriVan.Client;

namespace SyriVan.Tests;

// Both sides share this process's X clipboard and the tests' UI thread, so each step enables only
// the side that copies.
public sealed class ClipboardTests : IDisposable
{
    sealed record Side(Wire Wire, DeferredFiles Files, ClipboardBridge Bridge, BlockingCollection<string> Texts)
    {
        public string? Next() => Texts.TryTake(out var text, 10000) ? text : null;
    }

    readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "clip-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly ConcurrentQueue<string> status = new();
    readonly List<Side> sides = [];

    public ClipboardTests() => Ui.OnUiThread(Clipboard.Clear);

    // Two sessions joined as ViewerSession joins them: a receive loop handing packets to files.Handle.
    (Side A, Side B) Pair()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = listener.AcceptTcpClient();
        listener.Stop();
        Side Open(TcpClient socket, string name)
        {
            var wire = new Wire(socket.GetStream());
            var files = new DeferredFiles(wire, Path.Combine(temp, name), _ => { }, CancellationToken.None);
            ClipboardBridge? bridge = null;
            Ui.OnUiThread(() => bridge = new(files, status.Enqueue));
            var side = new Side(wire, files, bridge!, new());
            // A failed loop closes the wire, which fails pending fetches, as in ViewerSession.
            _ = Task.Run(async () =>
            {
                try
                {
                    for (Packet? p; (p = await wire.ReceiveSession()) != null;)
                    {
                        if (!await files.Handle(p)) throw new IOException("Mensaje de sesión incompatible.");
                        if (p.Type == "clipboardText") side.Texts.Add(p.Text!);
                    }
                }
                finally { wire.Dispose(); }
            });
            sides.Add(side);
            return side;
        }
        return (Open(client, "a"), Open(server, "b"));
    }

    [Fact]
    public void TextCopiedOnOneSideIsPastedOnTheOther()
    {
        var (a, b) = Pair();
        Ui.OnUiThread(() => { a.Bridge.Enabled = true; Clipboard.SetText("hola desde A"); });
        Assert.Equal("hola desde A", b.Next());
        Ui.OnUiThread(() => { a.Bridge.Enabled = false; b.Bridge.Enabled = true; Clipboard.SetText("hola desde B"); });
        Assert.Equal("hola desde B", a.Next());
        a.Files.SendText("recibido en B").Wait();
        Assert.Equal("recibido en B", b.Next());
        Ui.OnUiThread(() => Assert.Equal("recibido en B", Clipboard.GetText()));
        // B remembers what it put there, so its enabled poll does not send it back.
        Thread.Sleep(1500);
        Assert.Empty(a.Texts);
        Assert.Empty(status);
    }

    [Fact]
    public void CopiedFolderIsPulledOnPasteAndAChangedFileIsRefused()
    {
        var folder = Directory.CreateDirectory(Path.Combine(temp, "origen", "carpeta")).FullName;
        var data = new byte[300_000];
        new Random(7).NextBytes(data);
        File.WriteAllBytes(Path.Combine(folder, "datos.bin"), data);
        File.WriteAllText(Path.Combine(folder, "nota.txt"), "nota breve");
        var (a, b) = Pair();
        var offered = new TaskCompletionSource<FileOffer>();
        b.Files.OfferReceived += offer => offered.TrySetResult(offer);
        Ui.OnUiThread(() => { a.Bridge.Enabled = true; Clipboard.SetFileDropList(new StringCollection { folder }); });
        Assert.True(offered.Task.Wait(10000));
        var offer = offered.Task.Result;
        var names = offer.Entries.Select(e => e.Name).ToList();
        Assert.Equal(["carpeta", "carpeta/datos.bin", "carpeta/nota.txt"], names.OrderBy(n => n));
        // B's bridge replaced the copied list with the offer's VirtualFiles. Mono's clipboard keeps
        // no COM data object, so the paste goes through a VirtualFiles built as the bridge builds it.
        Ui.OnUiThread(() => Assert.False(Clipboard.ContainsFileDropList()));
        var paste = new VirtualFiles(offer, b.Files);
        foreach (var name in new[] { "datos.bin", "nota.txt" })
        {
            using var sha = SHA256.Create();
            Assert.Equal(sha.ComputeHash(File.ReadAllBytes(Path.Combine(folder, name))), sha.ComputeHash(Read(Open(paste, names.IndexOf("carpeta/" + name)), 1 << 20)));
        }
        var seeking = Open(paste, names.IndexOf("carpeta/datos.bin"));
        seeking.Seek(-4, 2, IntPtr.Zero);
        Assert.Equal(data.Skip(data.Length - 4), Read(seeking, 8));
        // Same size, so only the sender's check of the write time can refuse it.
        File.WriteAllText(Path.Combine(folder, "nota.txt"), "nota BREVE");
        File.SetLastWriteTimeUtc(Path.Combine(folder, "nota.txt"), DateTime.UtcNow.AddMinutes(1));
        Assert.Throws<IOException>(() => Read(Open(new VirtualFiles(offer, b.Files), names.IndexOf("carpeta/nota.txt")), 1));
        Assert.Empty(status);
    }

    // The shell's paste: FileContents for one index gives an IStream, read until a short count.
    static IStream Open(VirtualFiles files, int index)
    {
        var format = new FORMATETC { cfFormat = VirtualFiles.Contents, dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = index, tymed = TYMED.TYMED_ISTREAM };
        files.GetData(ref format, out var medium);
        var stream = (IStream)Marshal.GetObjectForIUnknown(medium.unionmember);
        Marshal.Release(medium.unionmember);
        return stream;
    }

    static byte[] Read(IStream stream, int count)
    {
        var buffer = new byte[count];
        var read = Marshal.AllocHGlobal(4);
        try { stream.Read(buffer, count, read); return [.. buffer.Take(Marshal.ReadInt32(read))]; }
        finally { Marshal.FreeHGlobal(read); }
    }

    public void Dispose()
    {
        Ui.OnUiThread(() => sides.ForEach(s => s.Bridge.Dispose()));
        UiDelivery.Context = null;
        foreach (var side in sides) { side.Files.Dispose(); side.Wire.Dispose(); }
        try { Directory.Delete(temp, true); } catch (IOException) { }
    }
}
