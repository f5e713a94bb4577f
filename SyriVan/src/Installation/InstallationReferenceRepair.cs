/*
 * Points stale references to a client executable back at the installed path, covering Run values,
 * App Paths keys and .lnk shortcuts. The registry and shortcut helpers each work in two modes:
 * inspect mode returns true at the first stale reference and writes nothing, while repair mode
 * rewrites every stale reference and reports whether any were found. MachineNeeded inspects the
 * local-machine hive and the common folders, and Machine repairs them. User repairs the
 * current-user hive and the per-user folders, then calls CreateShortcut. Which names count as
 * client references is decided by InstallationReferencePolicy.
 */
using System.Runtime.InteropServices;

namespace SyriVan.Installation;

using Microsoft.Win32;

internal static class InstallationReferenceRepair
{
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppPaths = @"Software\Microsoft\Windows\CurrentVersion\App Paths";
    /// <summary>
    /// True when any string value under the current user's Run key is a client command. The
    /// installed executable is only the replacement path, so a client name in any folder makes this
    /// true.
    /// </summary>
    internal static bool StartupEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(Run);
            return key != null && key.GetValueNames().Any(name =>
                key.GetValue(name) is string command && InstallationReferencePolicy.Command(command, ProgramInstallation.InstalledExecutable) != null);
        }
    }
    internal static void User(string installed)
    {
        RegistryReferences(RegistryHive.CurrentUser, installed, false);
        Shortcuts(UserFolders(), installed, false);
        ProgramInstallation.CreateShortcut(installed);
    }
    /// <summary>
    /// Because of short-circuiting, shortcuts are scanned only when the registry shows nothing
    /// stale.
    /// </summary>
    internal static bool MachineNeeded(string installed)
    {
        return RegistryReferences(RegistryHive.LocalMachine, installed, true) || Shortcuts(CommonFolders(), installed, true);
    }
    internal static void Machine(string installed)
    {
        RegistryReferences(RegistryHive.LocalMachine, installed, false);
        Shortcuts(CommonFolders(), installed, false);
    }
    private static bool RegistryReferences(RegistryHive hive, string installed, bool inspect)
    {
        var found = false;
        // On 64-bit Windows the 32-bit view is visited as well, so values redirected for 32-bit
        // programs are checked too.
        var views = Environment.Is64BitOperatingSystem
            ? new[] { RegistryView.Registry64, RegistryView.Registry32 } : new[] { RegistryView.Registry32 };
        foreach (var view in views)
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using (var run = baseKey.OpenSubKey(Run))
            {
                if (run != null)
                    foreach (var name in run.GetValueNames())
                    {
                        if (run.GetValue(name) is not string value)
                            continue;
                        var repaired = InstallationReferencePolicy.Command(value, installed);
                        // Null means the value is not a client command. An equal result means it
                        // already runs the installed path with the same arguments. For example,
                        // "C:\Old\SyriVan (1).exe" --tray differs from the rewritten
                        // installed-path command, so it is rewritten.
                        if (repaired == null || repaired == value)
                            continue;
                        found = true;
                        if (inspect)
                            return true;
                        // The key is reopened for writing only when a change is needed, so inspect
                        // mode needs only read access. If the key cannot be opened this way, an
                        // exception ends the repair.
                        using var writable = baseKey.OpenSubKey(Run, true)
                            ?? throw new IOException("No se pudo actualizar el inicio de SyriVan.");
                        writable.SetValue(name, repaired, RegistryValueKind.String);
                    }
            }
            using var paths = baseKey.OpenSubKey(AppPaths);
            if (paths != null)
                foreach (var child in paths.GetSubKeyNames())
                {
                    // App Paths subkeys are named after the executable, so the key name itself is
                    // matched as a file name.
                    if (!InstallationReferencePolicy.ClientPath(child))
                        continue;
                    using var existing = paths.OpenSubKey(child);
                    if (existing == null)
                        continue;
                    var directory = Path.GetDirectoryName(installed);
                    // The default value must hold the installed executable and "Path" must hold
                    // its folder. Both are compared with exact, case-sensitive equality.
                    if (existing.GetValue("") as string == installed &&
                        existing.GetValue("Path") as string == directory)
                        continue;
                    found = true;
                    if (inspect)
                        return true;
                    using var writable = baseKey.OpenSubKey(AppPaths + @"\" + child, true)
                        ?? throw new IOException("No se pudo actualizar la referencia de SyriVan.");
                    writable.SetValue("", installed, RegistryValueKind.String);
                    writable.SetValue("Path", directory, RegistryValueKind.String);
                }
        }
        return found;
    }
    /// <summary>
    /// The StartMenu flag marks the only folders whose subfolders are searched; the other folders
    /// are read at the top level only.
    /// </summary>
    private static IEnumerable<(string Path, bool StartMenu)> UserFolders()
    {
        yield return (Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), false);
        yield return (Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), true);
        yield return (Environment.GetFolderPath(Environment.SpecialFolder.Startup), false);
        yield return (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar"), false);
    }
    private static IEnumerable<(string Path, bool StartMenu)> CommonFolders()
    {
        yield return (Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), false);
        yield return (Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), true);
        yield return (Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), false);
    }
    private static IEnumerable<string> Links(IEnumerable<(string Path, bool StartMenu)> folders)
    {
        // The seen set is shared across all folders, so a directory reached twice is scanned once.
        // Reparse-point directories are skipped so links cannot lead to loops or other trees.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders)
        {
            if (string.IsNullOrWhiteSpace(folder.Path) || !Directory.Exists(folder.Path))
                continue;
            var queue = new Stack<string>();
            queue.Push(folder.Path);
            while (queue.Count > 0)
            {
                var directory = queue.Pop();
                if (!seen.Add(directory) || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                    continue;
                string[] links;
                string[] children;
                // Directories that cannot be listed are skipped rather than stopping the whole
                // scan.
                try
                {
                    links = Directory.GetFiles(directory, "*.lnk");
                    children = folder.StartMenu ? Directory.GetDirectories(directory) : Array.Empty<string>();
                }
                catch (UnauthorizedAccessException) { continue; }
                catch (IOException) { continue; }
                foreach (var link in links)
                    if ((File.GetAttributes(link) & FileAttributes.ReparsePoint) == 0)
                        yield return link;
                foreach (var child in children)
                    queue.Push(child);
            }
        }
    }

    private static bool Shortcuts(IEnumerable<(string Path, bool StartMenu)> folders, string installed, bool inspect)
    {
        // The WScript.Shell COM object is used late-bound through dynamic; its CreateShortcut
        // opens an existing .lnk for reading and editing.
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new IOException("Windows no dispone del administrador de accesos directos.");
        dynamic shell = Activator.CreateInstance(shellType);
        var found = false;
        try
        {
            foreach (var link in Links(folders))
            {
                dynamic shortcut;
                try { shortcut = shell.CreateShortcut(link); } catch (COMException) { continue; }
                try
                {
                    string target;
                    // A shortcut whose target cannot be read is skipped; the finally block below
                    // still releases it.
                    try { target = (string)shortcut.TargetPath; } catch (COMException) { continue; }
                    if (!InstallationReferencePolicy.ClientPath(target))
                        continue;
                    var directory = Path.GetDirectoryName(installed);
                    // A shortcut counts as current only when its target, its working directory and
                    // its icon (the installed executable at index 0) all match exactly.
                    if (target == installed && (string)shortcut.WorkingDirectory == directory &&
                        (string)shortcut.IconLocation == installed + ",0")
                        continue;
                    found = true;
                    // Returning here still runs both finally blocks, so the COM objects are
                    // released.
                    if (inspect)
                        return true;
                    shortcut.TargetPath = installed;
                    shortcut.WorkingDirectory = directory;
                    shortcut.IconLocation = installed + ",0";
                    // Only the target, working directory and icon are changed; other shortcut
                    // settings such as arguments stay as they were.
                    shortcut.Save();
                }
                finally { Marshal.FinalReleaseComObject(shortcut); }
            }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
        return found;
    }
}
