using SyriVan.Compatibility;
using SyriVan.Shared;

namespace SyriVan.Client;

public sealed partial class RemoteView
{
    // The picture cannot take focus, so this selectable host holds it: keys typed into it reach
    // ProcessCmdKey and ProcessKeyPreview of the view.
    private readonly UserControl surface = new() { Dock = DockStyle.Fill, Margin = Padding.Empty };

    public RemoteView(Icon icon, Action<Packet> send)
    {
        this.send = send;
        keyboard = new();
        Icon = icon;
        surface.Controls.Add(picture);
        surface.Controls.Add(captureNotice);
        Controls.Add(surface);
        transfer.OwnerWindow = () => TopLevelControl as Form;
        systemKeyboard = new SystemShortcutKeyboard(QueueSystemKey);
        refresh.Tick += (_, _) =>
        {
            // Moves are coalesced: only the latest position goes out per tick.
            if (pendingMouse is { } move) { pendingMouse = null; Mouse("move", move); }
            UpdateShortcutFocus();
        };
        refresh.Start();
        ResizeBegin += (_, _) => { resizing = true; UpdateShortcutFocus(); };
        ResizeEnd += (_, _) => { resizing = false; UpdateShortcutFocus(); };
        picture.MouseMove += (_, e) => pendingMouse = e;
        picture.MouseDown += (_, e) =>
        {
            surface.Focus();
            if (!CanControl) return;
            pendingMouse = null;
            heldButtons.Add(e.Button);
            Mouse(ButtonName(e.Button), e, true);
        };
        // Only a button pressed while in control is let go remotely; a release clears the set.
        picture.MouseUp += (_, e) => { if (heldButtons.Remove(e.Button)) Mouse(ButtonName(e.Button), e, false); };
        // Wheel messages go to the focused control; the picture's bubble up to it as well.
        surface.MouseWheel += (_, e) => Mouse("wheel", e);
        surface.GotFocus += (_, _) => UpdateShortcutFocus();
        // Deactivating the window takes the focus from the surface too, so this also covers it.
        surface.LostFocus += (_, _) => ReleaseControl();
    }

    /// <summary>
    /// Decodes the newest queued frame off the UI thread and waits until the UI thread has taken
    /// it, so no decoded delta is overwritten before it is drawn.
    /// </summary>
    private void DecodeLoop()
    {
        while (true)
        {
            Packet packet;
            int generation;
            lock (frameLock)
            {
                if (decoderClosed || latestFrame is null) { decoderRunning = false; return; }
                packet = latestFrame;
                latestFrame = null;
                generation = selectionGeneration;
            }
            DecodedFrame frame;
            // A frame that does not decode is skipped; the next one replaces it. GDI+ reports some
            // broken images as OutOfMemoryException, so every failure counts here.
            try { frame = new DecodedFrame(packet); }
            catch (Exception) { continue; }
            lock (frameLock)
            {
                // Selection or pause changed while decoding: the frame belongs to the old state.
                if (decoderClosed || generation != selectionGeneration) { frame.Dispose(); continue; }
                decoded = frame;
            }
            try { BeginInvoke(new Action(ShowDecoded)); }
            catch (InvalidOperationException) { }
            lock (frameLock)
            {
                // SetSelected, SetCapturePaused and closing clear the slot themselves; the timeout
                // lets the loop notice that.
                while (ReferenceEquals(decoded, frame) && !decoderClosed && IsHandleCreated) Monitor.Wait(frameLock, 100);
                if (ReferenceEquals(decoded, frame)) { decoded = null; frame.Dispose(); }
            }
        }
    }

    private void ShowDecoded()
    {
        DecodedFrame? frame;
        lock (frameLock)
        {
            frame = decoded;
            decoded = null;
            Monitor.PulseAll(frameLock);
        }
        if (frame is null) return;
        using (frame)
        {
            if (IsDisposed) return;
            if (!frame.Delta)
            {
                var old = picture.Image;
                picture.Image = frame.Image;
                frame.Image = null;
                old?.Dispose();
            }
            else
            {
                // A delta, tiles or a repeat only apply to the screen they were made against.
                if (picture.Image is not Bitmap current || current.Width != frame.Width || current.Height != frame.Height) return;
                if (frame.Image is not null || frame.Tiles.Count > 0)
                {
                    using (var graphics = Graphics.FromImage(current))
                    {
                        if (frame.Image is not null) graphics.DrawImage(frame.Image, new Rectangle(frame.X, frame.Y, frame.Image.Width, frame.Image.Height));
                        foreach (var tile in frame.Tiles) graphics.DrawImage(tile.Image, new Rectangle(tile.X, tile.Y, tile.Image.Width, tile.Image.Height));
                    }
                    picture.Invalidate();
                }
            }
            picture.Cursor = RemoteCursor.Resolve(frame.CursorKind);
            displayedTicket = frame.Packet.Id;
            displayedAt = Compat.TickCount64;
            if (captureNotice.Visible) captureNotice.Visible = false;
        }
        UpdateShortcutFocus();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (frameLock)
            {
                decoderClosed = true;
                latestFrame = null;
                decoded?.Dispose();
                decoded = null;
                Monitor.PulseAll(frameLock);
            }
            refresh.Dispose();
            systemKeyboard?.Dispose();
            transfer.Dispose();
            picture.Image?.Dispose();
        }
        base.Dispose(disposing);
    }
}
