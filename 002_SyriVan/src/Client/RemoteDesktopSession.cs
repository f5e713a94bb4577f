namespace SyriVan.Client;
// PLACEHOLDER: replaced by the host work.
internal sealed class RemoteDesktopSession { }
