using SyriVan.Shared;
namespace SyriVan.Client;
// PLACEHOLDER: replaced by the clipboard work.
internal sealed class ClipboardBridge(DeferredFiles files, Action<string> status) : IDisposable
{
    public bool Enabled { get; set; }
    public void Dispose() { }
}
