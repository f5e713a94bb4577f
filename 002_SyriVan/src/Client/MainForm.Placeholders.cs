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
internal sealed class UpdateCoordinator(IWin32Window owner, Func<UserPreferences> preferences, Func<string, Task> warnViewers, Action<string> status)
{
    public Task Check() => Task.CompletedTask;
    public void EditManifestUrl() { }
}
