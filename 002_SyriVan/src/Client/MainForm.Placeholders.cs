using SyriVan.Shared;
namespace SyriVan.Client;
// TEMPORARY until the host and install branches land.
internal sealed partial class RemoteDesktopSession : IDisposable
{
    public RemoteDesktopSession(RelayProfile profile, string id, Func<AccessCredentials> credentials, ResumeStore resume, SynchronizationContext ui, Action<bool> activeChanged) { }
    public void Start() { }
    public Task Maintenance(string reason) => Task.CompletedTask;
    public void Dispose() { }
}
