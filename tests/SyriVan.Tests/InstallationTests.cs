using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using SyriVan.Client;
using SyriVan.Installation;

namespace SyriVan.Tests;

public class InstallationTests
{
    static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "syrivan-" + Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void InstallerCopiesThePackageExeLast()
    {
        var root = Folder();
        File.WriteAllText(Path.Combine(root, "a.dll"), "abc");
        File.WriteAllText(Path.Combine(root, "a.exe"), "new exe");
        var target = Path.Combine(root, "Program Files", "SyriVan");
        // The package EXE is listed last, as it is meant to be copied after the other files.
        ExecutableInstaller.CopyPackage([new(Path.Combine(root, "a.dll"), Path.Combine(target, "a.dll")), new(Path.Combine(root, "a.exe"), Path.Combine(target, "SyriVan.exe"))]);
        Assert.Equal(new[] { "SyriVan.exe", "a.dll" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
        // A missing source fails before any target is replaced and leaves no temporary file.
        Assert.ThrowsAny<IOException>(() => ExecutableInstaller.CopyPackage([new(Path.Combine(root, "a.exe"), Path.Combine(target, "a.dll")), new(Path.Combine(root, "none"), Path.Combine(target, "SyriVan.exe"))]));
        // The first pair of the failed copy targets a.dll, yet its old content survives.
        Assert.Equal("abc", File.ReadAllText(Path.Combine(target, "a.dll")));
        // No temporary file is left beside the two targets.
        Assert.Equal(2, Directory.GetFiles(target).Length);
        Directory.Delete(root, true);
    }

    [Fact]
    public void InstallerRefusesLinkedFolders()
    {
        var root = Folder();
        var real = Directory.CreateDirectory(Path.Combine(root, "real")).FullName;
        var link = Path.Combine(root, "link");
        // Uses ln -s, so this test needs a system that has ln.
        Process.Start("ln", $"-s \"{real}\" \"{link}\"")!.WaitForExit();
        // A real folder passes even when its child does not exist yet.
        ExecutableInstaller.RejectLinks(Path.Combine(real, "SyriVan"));
        Assert.Throws<IOException>(() => ExecutableInstaller.RejectLinks(link));
        // A path beneath a link is rejected as well as the link itself.
        Assert.Throws<IOException>(() => ExecutableInstaller.RejectLinks(Path.Combine(link, "SyriVan")));
        File.Delete(link);
        Directory.Delete(root, true);
    }

    [Fact]
    public void ReferencePolicyMatchesClientExecutablesOnly()
    {
        // Copy suffixes and the launcher count as clients; an update name needs exactly 32
        // characters after the prefix.
        Assert.All([@"C:\x\SyriVan.exe", "syrivan (2).EXE", @"D:\SyriVanLauncher.exe", "SyriVan-update-" + new string('a', 32) + ".exe"], p => Assert.True(InstallationReferencePolicy.ClientPath(p)));
        Assert.All(["", "SyriVanX.exe", "SyriVan-update-abc.exe", @"C:\SyriVan.exe\other.exe"], p => Assert.False(InstallationReferencePolicy.ClientPath(p)));
        const string installed = @"C:\Program Files\SyriVan\SyriVan.exe";
        // A quoted path with spaces is replaced, and its arguments are kept.
        Assert.Equal("\"" + installed + "\" --tray", InstallationReferencePolicy.Command(@"""C:\Old Files\SyriVan (1).exe"" --tray", installed));
        Assert.Equal("\"" + installed + "\"", InstallationReferencePolicy.Command(@"C:\Old\SyriVan.exe", installed));
        // Null when the program itself is not a client, even if an argument is.
        Assert.Null(InstallationReferencePolicy.Command(@"C:\Windows\notepad.exe C:\SyriVan.exe", installed));
        Assert.Null(InstallationReferencePolicy.Command(" ", installed));
    }

    /// <summary>
    /// States are replayed, and the last one repeats. Only Sleep advances the clock, the process ID
    /// is always 7, and each stop request records how many queries came before it.
    /// </summary>
    static bool Stop(uint[] states, uint accepted, int[] answers, List<int> remembered, List<int> requests, int timeout = 45_000)
    {
        var query = 0;
        var asked = 0;
        long clock = 0;
        return ServiceStopTransition.Stop(() => new(states[Math.Min(query++, states.Length - 1)], accepted, 7),
            () => { requests.Add(query); return answers[asked++]; }, remembered.Add, ms => clock += ms, () => clock, timeout);
    }

    [Fact]
    public void ServiceStopRules()
    {
        List<int> remembered = [], requests = [];
        // Already stopped: false and no stop request.
        Assert.False(Stop([1], 1, [], remembered, requests));
        Assert.Empty(requests);
        // Running and stoppable: one request, the process remembered, true once stopped.
        Assert.True(Stop([4, 3, 3, 1], 1, [0], remembered, requests));
        Assert.Equal(new[] { 1 }, requests);
        Assert.Equal(new[] { 7 }, remembered.Distinct());
        // Not accepting stop: waits without asking; "not active" answers are retried, others thrown.
        requests.Clear();
        Assert.True(Stop([4, 4, 1], 0, [], remembered, requests));
        Assert.Empty(requests);
        // Error 1062 is retried, so two requests are made.
        Assert.True(Stop([4, 7, 1], 1, [1062, 0], remembered, requests));
        Assert.Equal(2, requests.Count);
        Assert.Equal(5, Assert.Throws<Win32Exception>(() => Stop([4], 1, [5], remembered, requests)).NativeErrorCode);
        // A stop that stays pending past the 1000 ms timeout fails with a message naming the
        // service.
        Assert.Contains("SyriVanDesktop", Assert.Throws<IOException>(() => Stop([3], 1, [], remembered, requests, 1000)).Message);
        Assert.True(ServiceRecoveryPolicy.NeedsRestart(true, 1));
        Assert.False(ServiceRecoveryPolicy.NeedsRestart(false, 1));
        Assert.False(ServiceRecoveryPolicy.NeedsRestart(true, 4));
    }

    [Fact]
    public void DesktopServiceFollowsAMissingService()
    {
        var programs = Environment.GetEnvironmentVariable("ProgramW6432");
        // The test assumes no SyriVanDesktop service is installed on the machine.
        Environment.SetEnvironmentVariable("ProgramW6432", Path.GetTempPath());
        try
        {
            Assert.True(DesktopServiceInstall.NeedsRepair);
            Assert.False(DesktopServiceInstall.StopForUpdate());
            Assert.Throws<Win32Exception>(DesktopServiceInstall.Enable);
            Assert.Equal(1, DesktopServiceChecks.Run());
            Assert.False(DesktopServiceHost.Handle(["--tray"]));
        }
        finally { Environment.SetEnvironmentVariable("ProgramW6432", programs); }
    }

    sealed class Server(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        /// <summary>
        /// Any URL not in the dictionary gets 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => Task.FromResult(
            files.TryGetValue(request.RequestUri!.AbsoluteUri, out var body) ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) } : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    sealed class Percent(List<int> values) : IProgress<int> { public void Report(int value) => values.Add(value); }

    const string Notice = "https://updates.test/syrivan/update.json";

    // xunit.core is served as the new EXE: its file version (2.9.3) is newer than the client's.
    static readonly string Exe = typeof(FactAttribute).Assembly.Location;

    /// <summary>
    /// The defaults give a manifest valid for Exe; each parameter breaks exactly one check.
    /// </summary>
    static async Task<string> Update(string? version = null, string download = "https://updates.test/syrivan/SyriVan.exe", string? hash = null, long? size = null, byte[]? body = null, List<int>? progress = null)
    {
        var info = FileVersionInfo.GetVersionInfo(Exe);
        var manifest = new UpdateManifest { Version = version ?? $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}", DownloadUrl = download,
            Sha256 = hash ?? ExecutableInstaller.Hash(Exe), Size = size ?? new FileInfo(Exe).Length, Notes = "Mejoras" };
        var server = new Server(new() { [Notice] = Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(manifest)), [download] = body ?? File.ReadAllBytes(Exe) });
        return await AppUpdater.Download(await AppUpdater.Check(Notice, default, server), Notice, new Percent(progress ?? []), default, server);
    }

    [Fact]
    public async Task UpdateIsCheckedDownloadedAndVerified()
    {
        List<int> progress = [];
        var file = await Update(progress: progress);
        Assert.Equal(File.ReadAllBytes(Exe), File.ReadAllBytes(file));
        Assert.True(InstallationReferencePolicy.ClientPath(file));
        Assert.Equal(100, progress.Last());
        File.Delete(file);
        async Task Refused(string because, Task<string> update) => Assert.Contains(because, (await Assert.ThrowsAsync<IOException>(() => update)).Message);
        await Refused("huella SHA-256 no coincide", Update(hash: new string('0', 64)));
        await Refused("mismo servidor", Update(download: "https://other.test/syrivan/SyriVan.exe"));
        await Refused("tamaño", Update(size: AppUpdater.MaxDownload + 1));
        // The body is one byte longer than the published size.
        await Refused("tamaño publicado", Update(body: [.. File.ReadAllBytes(Exe), 0]));
        await Refused("no es posterior", Update(version: AppUpdater.Current.ToString()));
        // Valid format but not the file version of the served EXE.
        await Refused("versión del ejecutable", Update(version: "2.9.3.1"));
    }
}
