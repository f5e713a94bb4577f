using System.Runtime.InteropServices;
using SyriVan.Installation;

namespace SyriVan.Client;

internal static class Program
{
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int processId);

    [STAThread]
    private static void Main(string[] args)
    {
        // Service and installer switches are handled before anything else and end the process when
        // consumed.
        if (DesktopServiceHost.Handle(args) || DesktopServiceInstall.Handle(args)) return;
        if (ProgramInstallation.HandleHelper(args, true, out int code))
        {
            Environment.ExitCode = code;
            return;
        }
        if (args.Contains("--check-desktop-service"))
        {
            Environment.ExitCode = DesktopServiceChecks.Run();
            return;
        }
        if (args.Contains("--check-profile"))
        {
            try { ClientProfile.Load(); Environment.ExitCode = 0; } catch { Environment.ExitCode = 2; }
            return;
        }
        if (args.Contains("--check-ui"))
        {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            Environment.ExitCode = ClientUiChecks.Run();
            return;
        }
        // An update must wait for the previous instance to exit before installation or the
        // single-instance mutex is taken.
        if (!AppUpdater.WaitForPrevious(args))
        {
            MessageBox.Show("No se pudo cerrar la versión anterior. Ciérrala e intenta de nuevo.");
            return;
        }
        if (ProgramInstallation.EnsureInstalled(args, true, AppLocation.Executable)) return;
        // One instance per user; the mutex name includes the user name, so other sessions' users
        // are not blocked.
        using var single = new Mutex(true, @"Local\SyriVan-" + Environment.UserName, out bool first);
        using var opener = new EventWaitHandle(false, EventResetMode.AutoReset,
            @"Local\SyriVan-Open-" + Environment.UserName);
        // A second launch only signals the running instance to show its window; with --tray it
        // exits quietly. AllowSetForegroundWindow(-1) lets that instance take focus.
        if (!first)
        {
            if (!args.Contains("--tray")) { AllowSetForegroundWindow(-1); opener.Set(); }
            return;
        }
        using var activation = new ActivationListener(opener);
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        using var form = new MainForm(args.Contains("--tray"));
        // Activation requests are listened for only after the form is shown, so the callback never
        // targets a window that is not yet visible.
        form.Shown += (_, _) => activation.Start(form.RequestConnectionWindow);
        Application.Run(form);
    }
}
