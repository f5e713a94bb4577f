using System.Runtime.InteropServices;
using SyriVan.Shared;

namespace SyriVan.Client;

/// <summary>
/// Joins the local clipboard to one session's DeferredFiles. It must be created on the UI thread:
/// the poll and the handlers for received text and offers run there.
/// </summary>
internal sealed class ClipboardBridge : IDisposable
{
    private readonly DeferredFiles files;
    private readonly Action<string> status;
    // Polled, since Mono's WinForms has no clipboard-changed event.
    private readonly System.Windows.Forms.Timer poll = new() { Interval = 500 };
    // The clipboard as last read or set here; only a difference from it counts as a local copy.
    private string? last;
    private bool disposed;

    public ClipboardBridge(DeferredFiles files, Action<string> status)
    {
        this.files = files;
        this.status = status;
        if (SynchronizationContext.Current is WindowsFormsSynchronizationContext ui) UiDelivery.Context = ui;
        files.TextReceived += PutText;
        files.OfferReceived += PutOffer;
        // What was copied before the session stays local.
        last = Read(out _, out _);
        poll.Tick += (_, _) => Poll();
        poll.Start();
    }

    /// <summary>
    /// Nothing is read while disabled, so a copy made meanwhile goes to the peer once enabled.
    /// </summary>
    public bool Enabled { get; set; }

    private static string? Read(out string? text, out string[]? paths)
    {
        text = null; paths = null;
        // Mono reports a file list for text that another program copied, then reads it as null.
        if (Clipboard.ContainsFileDropList() && Clipboard.GetFileDropList() is { Count: > 0 } list) { paths = [.. list.Cast<string>()]; return "F" + string.Join("\n", paths); }
        if (Clipboard.ContainsText() && Clipboard.GetText() is { Length: > 0 } found) { text = found; return "T" + text; }
        return null;
    }

    private void Poll()
    {
        if (!Enabled || disposed) return;
        string? now, text; string[]? paths;
        // Another program may hold the clipboard open; the next tick tries again.
        try { now = Read(out text, out paths); } catch (ExternalException) { return; }
        if (now == last) return;
        last = now;
        if (paths != null) Send(files.OfferFiles(paths), "No se pudieron ofrecer los archivos copiados: ");
        else if (text != null) Send(files.SendText(text), "No se pudo enviar el texto copiado: ");
    }

    private async void Send(Task sending, string failure)
    {
        try { await sending; }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is not OutOfMemoryException) { if (!disposed) status(failure + ex.Message); }
    }

    private void PutText(string text)
    {
        if (disposed || text.Length == 0) return;
        try { Clipboard.SetText(text); last = "T" + text; }
        catch (ExternalException ex) { status("No se pudo poner el texto recibido en el portapapeles: " + ex.Message); }
    }

    /// <summary>
    /// Pasting the offer pulls each file on demand (VirtualFiles -> DeferredReadStream -> Fetch).
    /// </summary>
    private void PutOffer(FileOffer offer)
    {
        if (disposed) return;
        try { Clipboard.SetDataObject(new DataObject(new VirtualFiles(offer, files))); last = Read(out _, out _); }
        catch (ExternalException ex) { status("No se pudieron dejar los archivos recibidos en el portapapeles: " + ex.Message); }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        poll.Dispose();
        files.TextReceived -= PutText;
        files.OfferReceived -= PutOffer;
    }
}
