namespace SyriVan.Client;
// PLACEHOLDER: replaced by the viewer work.
internal sealed class LocalKeyboard
{
    public void Send(ref Message message, bool unicode, Action<string, int, bool> send, byte[]? state = null) { }
    public void Reset() { }
}
