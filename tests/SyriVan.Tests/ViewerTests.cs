using SyriVan.Client;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Windows.Forms;

namespace SyriVan.Tests;

public class ViewerTests
{
    [Fact]
    public void LocalKeyboardSendsKeysMatchingTheirDownsAndResetForgetsThem()
    {
        var keyboard = new LocalKeyboard();
        var sent = new List<string>();
        void Send(int message, int key, bool unicode = false, byte[]? state = null)
        {
            var m = Message.Create(IntPtr.Zero, message, new IntPtr(key), IntPtr.Zero);
            keyboard.Send(ref m, unicode, (kind, code, down) => sent.Add($"{kind} {code} {down}"), state);
        }
        Send(0x0100, 0x41); Send(0x0101, 0x41);
        Send(0x0104, 0x12); Send(0x0105, 0x12);
        Send(0x0102, 'a');
        // With Ctrl held (no AltGr) the layout is not asked: a shortcut goes as a key, and so do
        // its repeats after Ctrl is let go, so the up still matches.
        var control = new byte[256]; control[0x11] = 0x80;
        Send(0x0100, 0x43, true, control); Send(0x0100, 0x43, true, new byte[256]); Send(0x0101, 0x43, true);
        Send(0x0100, 0x42); keyboard.Reset(); Send(0x0101, 0x42);
        Send(0x0101, 0x44);
        Assert.Equal(new[] { "key 65 True", "key 65 False", "key 18 True", "key 18 False", "key 67 True", "key 67 True", "key 67 False", "key 66 True" }, sent);
    }

    [Fact]
    public void ShortcutRoutingOwnsFreshPressesAndSwallowsCancelledReleases()
    {
        var routing = new ShortcutRouting();
        // A fresh press while active is owned: its repeats and release follow it.
        Assert.Equal(ShortcutRoute.Forward, routing.Route(0x41, true, true));
        Assert.Equal(ShortcutRoute.Forward, routing.Route(0x41, true, true));
        Assert.Equal(0x80, routing.State()[0x41]);
        Assert.Equal(ShortcutRoute.Forward, routing.Route(0x41, false, true));
        Assert.Equal(0, routing.State()[0x41]);
        // Held before the view became active (seeded or pressed outside): stays local.
        routing.Seed(0x45);
        Assert.Equal(ShortcutRoute.Pass, routing.Route(0x45, true, true));
        Assert.Equal(ShortcutRoute.Pass, routing.Route(0x42, true, false));
        Assert.Equal(ShortcutRoute.Pass, routing.Route(0x42, true, true));
        Assert.Equal(ShortcutRoute.Pass, routing.Route(0x42, false, true));
        // Deactivation cancels owned keys: they show up, and their release reaches neither side.
        Assert.Equal(ShortcutRoute.Forward, routing.Route(0xA2, true, true));
        Assert.Equal(0x80, routing.State()[0x11]);
        Assert.Equal(ShortcutRoute.Pass, routing.Route(0x43, true, false));
        Assert.Equal(0, routing.State()[0x11]);
        Assert.Equal(ShortcutRoute.Suppress, routing.Route(0xA2, false, true));
        Assert.Equal(ShortcutRoute.Forward, routing.Route(0xA2, true, true));
        // Toggles flip once per physical press, from the seeded state.
        routing.SeedToggle(0x14, true);
        Assert.Equal(ShortcutRoute.Forward, routing.Route(0x14, true, true));
        routing.Route(0x14, true, true);
        Assert.Equal(0x80, routing.State()[0x14]);
        routing.Route(0x14, false, true);
        Assert.Equal(ShortcutRoute.Pass, routing.Route(0, true, true));
        Assert.Equal(0, routing.State()[0x14]);
    }

    static byte[] Png(int width, int height, Color color)
    {
        using var bitmap = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(color);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    [Fact]
    public void RemoteViewShowsEveryFrameKindAndInputCarriesTheTicketOnScreen()
    {
        var sent = new ConcurrentQueue<Packet>();
        RemoteView? view = null;
        // On the tests' one UI thread: Mono's Windows Forms posts to the first UI thread it saw.
        SyriVan.Tests.Ui.OnUiThread(() => (view = new RemoteView(SystemIcons.Application, sent.Enqueue) { ClientSize = new Size(160, 160) }).Show());
        var picture = Field<PictureBox>(view!, "picture");
        T Ui<T>(Func<T> action) => (T)view!.Invoke(action);
        Color Pixel(int x, int y) => Ui(() => ((Bitmap)picture.Image).GetPixel(x, y));
        void Until(Func<bool> condition)
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!Ui(condition)) { Assert.True(DateTime.UtcNow < end); Thread.Sleep(20); }
        }
        void Frame(string ticket, long number, byte[] image) => view!.QueueFrame(new Packet("frame", ticket, Data: FrameEnvelope.Wrap(image, 32513), Size: number));
        try
        {
            Ui(() => { view!.SetSelected(true); return 0; });
            Frame("t1", 1, Png(16, 16, Color.Red));
            Until(() => picture.Image is not null);
            Assert.Equal(Color.Red.ToArgb(), Pixel(0, 0).ToArgb());
            Assert.Equal(Cursors.IBeam, Ui(() => picture.Cursor));
            Frame("t2", 2, FrameChanges.Wrap(Png(4, 4, Color.Blue), 16, 16, 2, 3));
            Until(() => Field<string>(view!, "displayedTicket") == "t2");
            Assert.Equal(Color.Blue.ToArgb(), Pixel(5, 6).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), Pixel(6, 6).ToArgb());
            Frame("t3", 3, FrameTiles.Wrap(16, 16, [new(12, 0, Png(4, 2, Color.Lime)), new(0, 14, Png(3, 2, Color.Yellow))]));
            Until(() => Field<string>(view!, "displayedTicket") == "t3");
            Assert.Equal(Color.Lime.ToArgb(), Pixel(15, 1).ToArgb());
            Assert.Equal(Color.Yellow.ToArgb(), Pixel(2, 15).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), Pixel(11, 0).ToArgb());
            Frame("t4", 4, FrameChanges.Wrap([], 16, 16, -1, -1));
            Until(() => Field<string>(view!, "displayedTicket") == "t4");
            Assert.Equal(Color.Blue.ToArgb(), Pixel(2, 3).ToArgb());
            // A click in the middle of the picture goes out with the ticket of the frame on screen.
            while (sent.TryDequeue(out _)) { }
            Ui(() =>
            {
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(picture, [new MouseEventArgs(MouseButtons.Left, 1, picture.Width / 2, picture.Height / 2, 0)]);
                return 0;
            });
            var click = Assert.Single(sent, p => p.Text == "left");
            Assert.Equal(("input", "t4", true), (click.Type, click.Id, click.Down));
            Assert.InRange(click.X, 4500, 5500);
            // Without the system hook, keys typed into the focused surface are sent by the view.
            var surface = Field<UserControl>(view!, "surface");
            Ui(() =>
            {
                var down = Message.Create(surface.Handle, 0x0100, new IntPtr(0x41), IntPtr.Zero);
                surface.PreProcessMessage(ref down);
                return typeof(Control).GetMethod("ProcessKeyMessage", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(surface, [Message.Create(surface.Handle, 0x0101, new IntPtr(0x41), IntPtr.Zero)]);
            });
            Assert.Equal(new[] { "t4 key 65 True", "t4 key 65 False" }, sent.Where(p => p.Text == "key").Select(p => $"{p.Id} {p.Text} {p.Code} {p.Down}"));
            // A frame queued while the tab is not selected is dropped, so its number stays free.
            Ui(() => { view!.SetSelected(false); return 0; });
            Frame("t5", 5, Png(16, 16, Color.Blue));
            Ui(() => { view!.SetSelected(true); return 0; });
            Frame("t5", 5, Png(16, 16, Color.Lime));
            Until(() => Field<string>(view!, "displayedTicket") == "t5");
            Assert.Equal(Color.Lime.ToArgb(), Pixel(0, 0).ToArgb());
        }
        finally
        {
            Ui(() => { view!.Close(); return 0; });
        }
    }
}
