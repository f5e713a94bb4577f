using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using SyriVan.Installation;

namespace SyriVan.Client;

internal static class AppLocation
{
    /// <summary>
    /// An explicit launcher path wins, then SyriVan.exe in the launcher directory, and only then
    /// this process's own path.
    /// </summary>
    public static string Executable => Environment.GetEnvironmentVariable("SYRIVAN_LAUNCHER_PATH")
        ?? (Environment.GetEnvironmentVariable("SYRIVAN_LAUNCHER_DIRECTORY") is { } directory
            ? Path.Combine(directory, "SyriVan.exe")
            : Application.ExecutablePath);
}

internal sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string Notes { get; set; } = "";
}
