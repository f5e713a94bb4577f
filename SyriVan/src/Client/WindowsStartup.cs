using Microsoft.Win32;

namespace SyriVan.Client;

static class WindowsStartup
{
    public static bool Enabled => Installation.InstallationReferenceRepair.StartupEnabled;

    public static void SetEnabled(bool enabled)
    {
        var executable = Installation.ProgramInstallation.InstalledExecutable;
        Installation.ProgramInstallation.ConfigureStartup(enabled, executable);
        // The shortcut is only created when startup is turned on; turning it off leaves any
        // existing shortcut in place.
        if (enabled)
            Installation.ProgramInstallation.CreateShortcut(executable);
    }
}
