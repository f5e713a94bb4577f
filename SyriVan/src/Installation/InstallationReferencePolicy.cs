using System.Text.RegularExpressions;

namespace SyriVan.Installation;
/// <summary>
/// Decides which paths count as client executables and rewrites launch commands to the installed
/// copy, keeping their arguments.
/// </summary>
internal static class InstallationReferencePolicy
{
    internal static bool ClientPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        var executable = path.Trim().Trim('"');
        var fileStart = Math.Max(executable.LastIndexOf('\\'), executable.LastIndexOf('/')) + 1;
        // Only the file name is matched, so any folder qualifies. Accepted names are
        // SyriVan.exe, SyriVanLauncher.exe, copies such as "SyriVan (2).exe" and
        // "SyriVan-update-" plus 32 hex digits.
        return Regex.IsMatch(executable[fileStart..], @"^SyriVan(?:Launcher| \(\d+\)|-update-[a-f0-9]{32})?\.exe$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
    internal static string Command(string command, string installed)
    {
        if (string.IsNullOrWhiteSpace(command))
            return null;
        // A quoted program may contain spaces. An unquoted one ends at the first ".exe". The rest,
        // if any, becomes the arguments.
        var match = Regex.Match(command, @"^\s*(?:""([^""]+\.exe)""|(.+?\.exe))(?:\s+(.*))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var program = match.Success ? (match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value) : null;
        if (!match.Success || !ClientPath(program))
            return null;
        var arguments = match.Groups[3].Value.Trim();
        // "C:\Old\SyriVan (1).exe" --tray becomes the quoted installed path followed by "
        // --tray". Null means the command is not a client command.
        return InstallationPaths.Quote(installed) + (arguments.Length == 0 ? "" : " " + arguments);
    }
}
