namespace SyriVan.Client;
// PLACEHOLDER: replaced by the host work.
internal sealed partial class RemoteDesktopSession { }
