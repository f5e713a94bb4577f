using SyriVan.Shared;
namespace SyriVan.Client;
// PLACEHOLDER: replaced by the viewer work.
public sealed partial class RemoteView
{
    public RemoteView(Icon icon, Action<Packet> send) { this.send = send; keyboard = new(); }
    private void DecodeLoop() { }
}
