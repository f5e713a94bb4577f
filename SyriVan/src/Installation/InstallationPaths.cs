namespace SyriVan.Installation;

internal static class InstallationPaths
{
    /// <summary>Quotes one path or argument for a Windows command line.</summary>
    internal static string Quote(string path) => "\"" + path + "\"";
    /// <summary>Full paths compared case-insensitively, as Windows does.</summary>
    internal static bool Same(string a, string b) => string.Equals(
        SyriVan.Compatibility.Compat.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
        SyriVan.Compatibility.Compat.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
    /// <summary>The installed EXE under a Program Files root.</summary>
    internal static string Target(string root) => Path.Combine(root, "SyriVan", "SyriVan.exe");
}
