/*
 * Shows a remote screen in a zoomed picture box and turns local mouse and key input into input
 * packets passed to the send delegate. Frames arrive through QueueFrame, which keeps only the
 * newest under frameLock and starts a single background decode task; DecodedFrame parses each
 * frame's bytes as tiles, a delta region, a repeat marker or a whole image. Input flows only while
 * CanControl holds, and pausing capture, changing selection and window moves or menus call
 * ReleaseControl, which drops held keys and buttons and tells the remote side to let go. Keys come
 * from the system shortcut hook through QueueSystemKey, or from the form's key overrides when that
 * hook is unavailable.
 */
using SyriVan.Compatibility;
using SyriVan.Shared;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Message = System.Windows.Forms.Message;

namespace SyriVan.Client;

public sealed partial class RemoteView : Form
{
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;
    private const int WmNcLeftButtonDown = 0x00A1;
    private const int WmSysCommand = 0x0112;
    private const int MaxDimension = 4096;

    /// <summary>
    /// Zoom mode letterboxes the image, which the offset math in Mouse depends on.
    /// </summary>
    private readonly PictureBox picture = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
    private readonly System.Action<Packet> send;
    private volatile bool capturePaused;
    private readonly Label captureNotice = new()
    {
        Text = "Captura pausada: se están transfiriendo archivos.",
        Visible = false,
        TextAlign = ContentAlignment.BottomCenter,
        Dock = DockStyle.Fill,
        BackColor = Color.FromArgb(240, 240, 240),
        ForeColor = Color.Black,
        Font = new Font(SystemFonts.DialogFont.FontFamily, 10F, FontStyle.Bold),
    };
    private MouseEventArgs? pendingMouse;
    private Packet? latestFrame;
    private string? displayedTicket;
    private long displayedAt;
    private bool resizing;
    private volatile bool sessionSelected;
    private readonly HashSet<MouseButtons> heldButtons = new();
    private readonly LocalKeyboard keyboard;
    private readonly SystemShortcutKeyboard? systemKeyboard;
    /// <summary>
    /// Bumped by every ReleaseControl; QueueSystemKey reads it before posting, so key events queued
    /// before a release no longer match and are dropped.
    /// </summary>
    private int keyboardGeneration;
    private readonly System.Windows.Forms.Timer refresh = new() { Interval = ClientPolicy.PointerIntervalMs };
    private readonly TransferProgressView transfer = new();
    private readonly object frameLock = new();
    /// <summary>
    /// Highest frame Size accepted so far, used as a sequence number: a frame whose Size is not
    /// larger is ignored, so late or repeated frames never replace newer ones.
    /// </summary>
    private long newestFrame;
    private DecodedFrame? decoded;
    private bool decoderRunning;
    private bool decoderClosed;
    /// <summary>
    /// Bumped under frameLock each time pausing or a selection change discards the pending and
    /// decoded frames.
    /// </summary>
    private int selectionGeneration;
    /// <summary>
    /// Pausing releases input, forgets the displayed frame so CanControl turns false, drops queued
    /// and decoded frames under frameLock, and swaps the notice in for the image; unpausing only
    /// clears the flag.
    /// </summary>
    public void SetCapturePaused(bool paused)
    {
        capturePaused = paused;
        if (!paused) return;
        ReleaseControl();
        displayedTicket = null;
        displayedAt = 0;
        lock (frameLock)
        {
            selectionGeneration++;
            latestFrame = null;
            decoded?.Dispose();
            decoded = null;
        }
        // The image is detached before it is disposed, so the picture box never paints a disposed
        // bitmap.
        var old = picture.Image;
        picture.Image = null;
        old?.Dispose();
        captureNotice.Visible = true;
        captureNotice.BringToFront();
    }

    public bool SessionSelected => sessionSelected;

    public void SetSelected(bool selected)
    {
        // Returning when nothing changed avoids an extra release packet and needless frame loss.
        if (sessionSelected == selected) return;
        lock (frameLock)
        {
            sessionSelected = selected;
            selectionGeneration++;
            latestFrame = null;
            decoded?.Dispose();
            decoded = null;
        }
        ReleaseControl();
        displayedTicket = null;
        displayedAt = 0;
        picture.Cursor = Cursors.Default;
    }

    /// <summary>
    /// Control also needs a frame shown within the last 1500 ms: with displayedAt at 10000 and a
    /// tick count of 11600 the difference is 1600 and input is refused.
    /// </summary>
    private bool CanControl => !capturePaused && SessionSelected && !resizing && WindowState != FormWindowState.Minimized && ContainsFocus && displayedTicket is not null && Compat.TickCount64 - displayedAt < 1500;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool SupportsUnicode { get; set; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool UseLocalKeyboard { get; set; }

    /// <summary>
    /// Resets both keyboard paths, held buttons and any queued move before sending a release packet
    /// with no ticket, so the remote side lets go of anything still pressed.
    /// </summary>
    private void ReleaseControl()
    {
        systemKeyboard?.Suspend();
        Interlocked.Increment(ref keyboardGeneration);
        keyboard.Reset();
        heldButtons.Clear();
        pendingMouse = null;
        send(new Packet("input", null, "release"));
    }
    private void UpdateShortcutFocus()
    {
        // Losing control while the hook is active releases input; otherwise the hook is pointed at
        // the owning form and this window.
        if (!CanControl)
        {
            if (systemKeyboard?.Active == true) ReleaseControl();
            return;
        }
        if (TopLevelControl is Form owner && owner.IsHandleCreated) systemKeyboard?.Update(owner.Handle, Handle);
    }
    /// <summary>
    /// A negative code asks for a release instead of a key; the event is replayed on the UI thread
    /// through BeginInvoke.
    /// </summary>
    private void QueueSystemKey(int code, uint scan, bool down, byte[] state)
    {
        int generation = Volatile.Read(ref keyboardGeneration);
        if (IsDisposed || Disposing || !IsHandleCreated) return;
        try
        {
            // BeginInvoke throws InvalidOperationException if the handle goes away after the check
            // above; the event is then dropped.
            BeginInvoke(new System.Action(() =>
            {
                if (IsDisposed || generation != Volatile.Read(ref keyboardGeneration)) return;
                if (code < 0)
                {
                    ReleaseControl();
                    return;
                }
                if (!CanControl) return;
                // Places the scan code in bits 16 and up of lParam, the same layout as a real key
                // message, so LocalKeyboard handles both input paths alike.
                var message = Message.Create(Handle, down ? WmKeyDown : WmKeyUp, new IntPtr(code), new IntPtr((long)scan << 16));
                keyboard.Send(ref message, SupportsUnicode && UseLocalKeyboard, (kind, key, pressed) => send(new Packet("input", displayedTicket, kind, null!, 0, 0, key, pressed)), state);
            }));
        }
        catch (InvalidOperationException) { }
    }

    internal void ReleaseLocalInput() => ReleaseControl();
    public void QueueFrame(Packet frame)
    {
        lock (frameLock)
        {
            // Frames are rejected while closed, paused or unselected, when empty, or when not
            // newer than the last accepted one.
            if (decoderClosed || capturePaused || !SessionSelected || frame.Data is null || frame.Size <= newestFrame) return;
            newestFrame = frame.Size;
            latestFrame = frame;
            if (!decoderRunning)
            {
                decoderRunning = true;
                Task.Run(DecodeLoop);
            }
        }
    }
    public void UpdateProgress(TransferProgress progress) => transfer.UpdateProgress(progress);
    private static string ButtonName(MouseButtons b) => b == MouseButtons.Right ? "right" : b == MouseButtons.Middle ? "middle" : "left";
    private void Mouse(string type, MouseEventArgs e, bool down = false)
    {
        if (!CanControl || picture.Image is null || picture.Width < 1 || picture.Height < 1) return;
        // Worked example: a 1920x1080 image in an 800x600 box gives scale 0.4167, a display of
        // 800x450 and a vertical margin of 75, so a click at y 50 maps to y -25 and falls outside.
        var scale = Math.Min((float)picture.ClientSize.Width / picture.Image.Width, (float)picture.ClientSize.Height / picture.Image.Height);
        var displayWidth = Math.Max(1, (int)(picture.Image.Width * scale));
        var displayHeight = Math.Max(1, (int)(picture.Image.Height * scale));
        var x = e.X - (picture.ClientSize.Width - displayWidth) / 2;
        var y = e.Y - (picture.ClientSize.Height - displayHeight) / 2;
        // A button press outside the image releases control; moves and wheel events there are just
        // dropped.
        if (x < 0 || y < 0 || x >= displayWidth || y >= displayHeight)
        {
            if (type is "left" or "right" or "middle") ReleaseControl();
            return;
        }
        send(new Packet("input", displayedTicket, type, null!, ViewportCoordinates.Normalize(x, displayWidth), ViewportCoordinates.Normalize(y, displayHeight), e.Delta, down));
    }
    private void SendKey(ref Message message) => keyboard.Send(ref message, SupportsUnicode && UseLocalKeyboard, (kind, code, down) => send(new Packet("input", displayedTicket, kind, null!, 0, 0, code, down)));
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Only key-down messages are taken here, and only without the system hook; returning true
        // stops the form treating them as shortcuts.
        if (systemKeyboard?.Available != true && CanControl && msg.Msg is WmKeyDown or WmSysKeyDown)
        {
            SendKey(ref msg);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override bool ProcessKeyPreview(ref Message m)
    {
        // Sees key messages before child controls do, including key-ups that ProcessCmdKey never
        // receives.
        if (systemKeyboard?.Available != true && CanControl && m.Msg is WmKeyDown or WmKeyUp or WmSysKeyDown or WmSysKeyUp)
        {
            SendKey(ref m);
            return true;
        }
        return base.ProcessKeyPreview(ref m);
    }

    protected override void WndProc(ref Message message)
    {
        // A title-bar press or system command starts a move, resize or menu, so held input is
        // released before base handling.
        if (message.Msg == WmNcLeftButtonDown ||
            message.Msg == WmSysCommand)
            ReleaseControl();
        base.WndProc(ref message);
    }
    /// <summary>
    /// Copying into a new Bitmap detaches the picture from the stream disposed at the end; a side
    /// over 4096 pixels throws.
    /// </summary>
    public void Frame(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        using var image = Image.FromStream(stream);
        if (image.Width > MaxDimension || image.Height > MaxDimension) throw new IOException("Imagen fuera de límites.");
        var old = picture.Image;
        picture.Image = new Bitmap(image);
        old?.Dispose();
    }
    /// <summary>
    /// Decodes one frame packet into bitmaps off the UI thread: a tile set, a delta region at X,Y
    /// inside Width by Height, a header-only repeat, or a whole image; every size is checked before
    /// a bitmap is kept.
    /// </summary>
    private sealed class DecodedFrame : IDisposable
    {
        public DecodedFrame(Packet packet)
        {
            Packet = packet;
            byte[] input = packet.Data ?? throw new IOException("Imagen vacía.");
            int offset = 0;
            // Strips the outer envelope and takes the cursor id it carries.
            input = FrameEnvelope.Unwrap(input, out CursorKind);
            if (FrameTiles.IsTiles(input))
            {
                var update = FrameTiles.Read(input);
                Width = update.Width;
                Height = update.Height;
                Delta = true;
                try
                {
                    foreach (var patch in update.Patches)
                    {
                        using var stream = new MemoryStream(patch.Image, false);
                        using var image = ImageFromStream(stream);
                        // Compares against the room left of the frame edge instead of adding X to
                        // the width, so a patch wider than that room is refused.
                        if (image.Width > Width - patch.X || image.Height > Height - patch.Y)
                            throw new IOException("Región fuera de pantalla.");
                        Tiles.Add((new Bitmap(image), patch.X, patch.Y));
                    }
                }
                catch
                {
                    // Frees bitmaps already made for earlier patches before rethrowing.
                    Dispose();
                    throw;
                }
                return;
            }
            Delta = FrameChanges.IsDelta(input);
            if (Delta)
            {
                // The 20-byte header holds width at byte 4, height at 8, X at 12 and Y at 16, each
                // a 32-bit integer.
                if (input.Length < 20) throw new IOException("Actualización de imagen incompleta.");
                Width = BitConverter.ToInt32(input, 4);
                Height = BitConverter.ToInt32(input, 8);
                X = BitConverter.ToInt32(input, 12);
                Y = BitConverter.ToInt32(input, 16);
                offset = 20;
                if (Width is < 1 or > MaxDimension || Height is < 1 or > MaxDimension) throw new IOException("Imagen fuera de límites.");
                // X and Y both -1 mark a repeat, which must be exactly the header with no image.
                Repeat = X == -1 && Y == -1;
                if (Repeat)
                {
                    if (input.Length != 20) throw new IOException("Repetición inválida.");
                    return;
                }
                if (X < 0 || Y < 0 || X >= Width || Y >= Height) throw new IOException("Región fuera de límites.");
            }
            using var imageStream = new MemoryStream(input, offset, input.Length - offset, false);
            using var decodedImage = ImageFromStream(imageStream);
            // A delta image must fit between its origin and the frame edge: width 1920 with X 1800
            // allows at most 120 pixels across.
            if (decodedImage.Width > MaxDimension || decodedImage.Height > MaxDimension ||
                Delta && (decodedImage.Width > Width - X || decodedImage.Height > Height - Y))
                throw new IOException("Región de imagen inválida.");
            Image = new Bitmap(decodedImage);
        }
        public Packet Packet { get; }
        public Bitmap? Image;
        public int Width, Height, X, Y, CursorKind;
        public bool Delta, Repeat;
        public readonly List<(Bitmap Image, int X, int Y)> Tiles = new();
        private static System.Drawing.Image ImageFromStream(System.IO.Stream stream) => System.Drawing.Image.FromStream(stream);
        /// <summary>
        /// Can run more than once, since the image is nulled and the tile list cleared after
        /// disposal.
        /// </summary>
        public void Dispose()
        {
            Image?.Dispose();
            Image = null;
            foreach (var tile in Tiles) tile.Image.Dispose();
            Tiles.Clear();
        }
    }
}
