/*
 * Copies the running executable into the Program Files location and keeps the Windows references
 * to it consistent. One executable plays every role: EnsureInstalled either copies the file itself
 * when already administrator or relaunches it elevated with an install flag, and HandleHelper
 * recognises those flags in the relaunched process and runs the install, machine repair or update
 * step. Updates chain three processes. LaunchUpdate starts the new file with names of two events,
 * that process relaunches itself elevated to install and then signals ready, and the installed
 * copy is started afterwards. Before any installed copy is launched, its hash is compared with the
 * source.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace SyriVan.Installation;

internal static class ProgramInstallation
{
    const string InstallFlag = "--azul-install-files";
    const string UpdateFlag = "--azul-update-controller";
    const string RepairFlag = "--azul-repair-references";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Prefers ProgramW6432, which names the 64-bit Program Files folder even from a 32-bit
    /// process, and falls back to the special folder only when that variable is unset or blank.
    /// </summary>
    internal static string InstalledExecutable
    {
        get
        {
            var root = Environment.GetEnvironmentVariable("ProgramW6432");
            if (string.IsNullOrWhiteSpace(root)) {
                root = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
            if (string.IsNullOrWhiteSpace(root)) throw new IOException("Windows no informó la carpeta Archivos de programa.");
            return InstallationPaths.Target(root);
        }
    }

    /// <summary>
    /// Returns false when the first argument is none of the three flags, so normal startup
    /// continues. Otherwise it always returns true and reports the outcome through code, 0 on
    /// success and 2 on failure. Every failure sets the --failed event when one was given, which
    /// lets a waiting LaunchUpdate stop early.
    /// </summary>
    internal static bool HandleHelper(string[] args, bool companions, out int code)
    {
        code = 0;
        if (args.Length == 0 || (args[0] != InstallFlag && args[0] != UpdateFlag && args[0] != RepairFlag)) return false;
        try {
            if (args[0] == InstallFlag) {
                if (!Administrator()) throw new IOException("La instalación necesita permiso de administrador.");
                // Waits for the previous process and any launcher to exit before anything is
                // copied over the target.
                Wait(args, "--wait-for-exit");
                Wait(args, "--wait-for-launcher");
                Install(companions);
            } else if (args[0] == RepairFlag) {
                // Repair is accepted only when this process is itself the installed executable.
                if (!Administrator() || !InstallationPaths.Same(Application.ExecutablePath, InstalledExecutable)) {
                    throw new IOException("La reparación necesita el cliente instalado y permiso de administrador.");
                }
                RepairMachine();
            } else UpdateController(args);
        } catch (Win32Exception exception) when (exception.NativeErrorCode == 1223) {
            Signal(args, "--failed");
            code = 2;
        } catch (Exception exception) {
            Signal(args, "--failed");
            MessageBox.Show("No se pudo instalar SyriVan: " + exception.Message, "SyriVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            code = 2;
        }
        return true;
    }

    /// <summary>
    /// Returns false only when the running file already is the installed one, which tells the
    /// caller to carry on. Every other path returns true, including success, cancellation and
    /// failure, because the installed copy has been started or a message has been shown.
    /// </summary>
    internal static bool EnsureInstalled(string[] args, bool companions, string effectiveExecutable)
    {
        try {
            // When running from the installed location, only the references are repaired, and a
            // repair failure is shown without stopping startup.
            if (InstallationPaths.Same(effectiveExecutable, InstalledExecutable)) {
                try { RepairReferences(); }
                catch (Exception exception) when (exception is not OutOfMemoryException) {
                    MessageBox.Show("Se abrirá la versión instalada, pero no se completó la reparación de referencias: " + exception.Message, "SyriVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return false;
            }
            // Read before copying, so the startup entry is added on a first install only and not
            // on a reinstall.
            var wasInstalled = File.Exists(InstalledExecutable);
            if (!InstallationPaths.Same(effectiveExecutable, Application.ExecutablePath)) throw new IOException("El ejecutable principal no está instalado en Archivos de programa.");
            if (Administrator()) Install(companions);
            else {
                // Without the administrator role, this same file is relaunched elevated with the
                // install flag and waited on. A nonzero exit code means the helper failed.
                using var helper = StartHelper(Application.ExecutablePath, InstallFlag, true);
                helper.WaitForExit();
                if (helper.ExitCode != 0) throw new IOException("La copia no se completó. Cierra cualquier SyriVan abierto e intenta nuevamente.");
            }
            // A hash mismatch means the copy did not fully land, so the installed file is not
            // launched.
            if (ExecutableInstaller.Hash(Application.ExecutablePath) != ExecutableInstaller.Hash(InstalledExecutable))
                throw new IOException("No se pudo comprobar el ejecutable instalado.");
            if (!wasInstalled) ConfigureStartup(true, InstalledExecutable);
            InstallationReferenceRepair.User(InstalledExecutable);
            // Forwards this process's own arguments, each quoted, to the installed copy.
            StartInstalled(args);
            return true;
        } catch (Win32Exception exception) when (exception.NativeErrorCode == 1223) {
            MessageBox.Show("Instalación cancelada. Para instalar en Archivos de programa acepta el permiso de administrador de Windows.", "SyriVan");
            return true;
        } catch (Exception exception) {
            MessageBox.Show("No se pudo instalar SyriVan: " + exception.Message, "SyriVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return true;
        }
    }

    /// <summary>
    /// User references are always fixed first. Machine-wide references and the service are touched
    /// only when a check reports they need it, through an elevated helper when not administrator. A
    /// declined elevation is shown but not thrown, because user references already point at the
    /// installed file.
    /// </summary>
    static void RepairReferences()
    {
        InstallationReferenceRepair.User(InstalledExecutable);
        if (!InstallationReferenceRepair.MachineNeeded(InstalledExecutable) && !DesktopServiceInstall.NeedsRepair) return;
        try {
            if (Administrator()) RepairMachine();
            else {
                using var helper = StartHelper(InstalledExecutable, RepairFlag, true);
                helper.WaitForExit();
                if (helper.ExitCode != 0) throw new IOException("No se completó la reparación de referencias o del servicio.");
            }
        } catch (Win32Exception exception) when (exception.NativeErrorCode == 1223) {
            MessageBox.Show("Windows no autorizó actualizar las referencias compartidas y el servicio. Las referencias de tu usuario ya apuntan a Archivos de programa.", "SyriVan");
        }
    }

    static void RepairMachine()
    {
        InstallationReferenceRepair.Machine(InstalledExecutable);
        if (DesktopServiceInstall.NeedsRepair) {
            DesktopServiceInstall.StopForUpdate();
            DesktopServiceInstall.Enable();
        }
    }

    static bool Administrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Environment variables can only be edited without shell execution. For that reason the
    /// launcher variables are stripped only on the non-elevated path, which keeps the started
    /// process from inheriting them.
    /// </summary>
    static Process StartHelper(string executable, string args, bool elevate)
    {
        var start = new ProcessStartInfo(executable) { Arguments = args, WorkingDirectory = Path.GetDirectoryName(executable)!, UseShellExecute = elevate };
        if (elevate) start.Verb = "runas";
        else {
            start.EnvironmentVariables.Remove("SYRIVAN_LAUNCHER_PATH");
            start.EnvironmentVariables.Remove("SYRIVAN_LAUNCHER_DIRECTORY");
            start.EnvironmentVariables.Remove("SYRIVAN_LAUNCHER_PID");
        }
        return Process.Start(start) ?? throw new IOException("Windows no pudo abrir el instalador.");
    }

    static void Install(bool companions)
    {
        // The service is stopped first so its executable is not locked during the copy; it is started
        // again afterwards if it had been running, and on success also when companions are installed.
        var restartService = DesktopServiceInstall.StopForUpdate();
        try {
            InstallFiles(companions);
            InstallationReferenceRepair.Machine(InstalledExecutable);
            if (companions || restartService) DesktopServiceInstall.Enable();
        } catch {
            if (restartService) {
                try { DesktopServiceInstall.Enable(); }
                catch (Exception exception) when (exception is not OutOfMemoryException) { }
            }
            throw;
        }
    }

    /// <summary>
    /// When companions are requested and the two folders differ, the .dll, .json and .config files
    /// beside the executable are copied as one package together with it, and the executable is
    /// added last. In every other case, including identical folders, only the executable is copied.
    /// </summary>
    static void InstallFiles(bool companions)
    {
        var source = Application.ExecutablePath;
        var target = InstalledExecutable;
        if (companions) {
            var sourceDirectory = Path.GetDirectoryName(source)!;
            var targetDirectory = Path.GetDirectoryName(target)!;
            ExecutableInstaller.RejectLinks(targetDirectory);
            if (!InstallationPaths.Same(sourceDirectory, targetDirectory)) {
                var files = new List<KeyValuePair<string,string>>();
                foreach (var file in Directory.GetFiles(sourceDirectory)) {
                    // Lowercasing makes the match case-insensitive, so Example.DLL is included
                    // while readme.txt is not.
                    var extension = Path.GetExtension(file).ToLowerInvariant();
                    if (!InstallationPaths.Same(file, source) && new[] { ".dll", ".json", ".config" }.Contains(extension))
                        files.Add(new(file, Path.Combine(targetDirectory, Path.GetFileName(file))));
                }
                files.Add(new(source, target));
                ExecutableInstaller.CopyPackage(files);
                return;
            }
        }
        ExecutableInstaller.Copy(source, target);
    }

    /// <summary>
    /// Enabling writes one value named SyriVan holding the quoted path followed by --tray.
    /// Disabling removes every Run value, whatever its name, whose command the reference policy
    /// matches to the installed executable.
    /// </summary>
    internal static void ConfigureStartup(bool enabled, string path)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey) ?? throw new IOException("No se pudo configurar el inicio de Windows.");
        if (enabled) {
            if (!File.Exists(path)) throw new IOException("No se encuentra el ejecutable instalado.");
            key.SetValue("SyriVan", InstallationPaths.Quote(path) + " --tray", RegistryValueKind.String);
        } else foreach (var name in key.GetValueNames())
            if (key.GetValue(name) is string command && InstallationReferencePolicy.Command(command, InstalledExecutable) != null) key.DeleteValue(name, false);
    }

    internal static void CreateShortcut(string path)
    {
        // Both COM objects are released in finally blocks, so neither leaks if creating or saving
        // the shortcut throws. The ",0" suffix selects the first icon in the executable.
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("No se puede crear el acceso directo.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        try {
            dynamic shortcut = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SyriVan.lnk"));
            try {
                shortcut.TargetPath = path;
                shortcut.WorkingDirectory = Path.GetDirectoryName(path)!;
                shortcut.IconLocation = path + ",0";
                shortcut.Save();
            } finally { Marshal.FinalReleaseComObject(shortcut); }
        } finally { Marshal.FinalReleaseComObject(shell); }
    }

    static void StartInstalled(string[] args)
    {
        using var _ = StartHelper(InstalledExecutable, string.Join(" ", args.Select(InstallationPaths.Quote)), false);
    }


    /// <summary>
    /// Returns the token that follows name. For ["--ready", "abc"] the result is "abc". A name that
    /// is absent or in last position throws.
    /// </summary>
    static string Argument(string[] args, string name)
    {
        var index = Array.IndexOf(args, name);
        if (index < 0 || index + 1 >= args.Length) throw new IOException("Parámetros de instalación incompletos.");
        return args[index + 1];
    }

    static void Wait(string[] args, string flag)
    {
        if (!args.Contains(flag)) return;
        // A malformed or non-positive id is an error, but a process that has already exited is
        // not: GetProcessById throws ArgumentException for an unknown id, and that is ignored. A
        // live process is given 45 seconds.
        if (!int.TryParse(Argument(args, flag), out var id) || id <= 0) throw new IOException("Proceso anterior inválido.");
        try {
            using var process = Process.GetProcessById(id);
            if (!process.WaitForExit(45000)) throw new IOException("Cierra la versión anterior de SyriVan y vuelve a intentarlo.");
        } catch (ArgumentException) { }
    }

    static void Signal(string[] args, string flag)
    {
        if (!args.Contains(flag)) return;
        // The value must be 32 hex digits, Guid format N, matching the names LaunchUpdate creates.
        // An event that no longer exists is ignored.
        if (!Guid.TryParseExact(Argument(args, flag), "N", out _)) throw new IOException("Señal de actualización inválida.");
        try {
            using var handle = EventWaitHandle.OpenExisting(@"Local\SyriVan-Update-" + Argument(args, flag));
            handle.Set();
        } catch (WaitHandleCannotBeOpenedException) { }
    }

    /// <summary>
    /// Creates two manual-reset named events and passes their names, this process's id and any
    /// launcher id to the new file's update helper. It then waits up to 120 seconds. WaitAny
    /// returns 0 only for ready, so a failed signal and a timeout both throw.
    /// </summary>
    internal static void LaunchUpdate(string file)
    {
        var readyName = Guid.NewGuid().ToString("N");
        var failedName = Guid.NewGuid().ToString("N");
        using var ready = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\SyriVan-Update-" + readyName);
        using var failed = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\SyriVan-Update-" + failedName);
        using var current = Process.GetCurrentProcess();
        var args = UpdateFlag + " --wait-for-exit " + current.Id + " --ready " + readyName + " --failed " + failedName;
        if (int.TryParse(Environment.GetEnvironmentVariable("SYRIVAN_LAUNCHER_PID"), out var launcher) && launcher > 0)
            args += " --wait-for-launcher " + launcher;
        using var helper = StartHelper(file, args, false);
        if (WaitHandle.WaitAny(new WaitHandle[] { ready, failed }, 120000) != 0)
            throw new IOException("La actualización no fue autorizada o no pudo iniciar. Continúas con la versión actual.");
    }

    /// <summary>
    /// Runs inside the update helper. Process.Start with runas returns only after elevation is
    /// granted, so ready is signalled only once the elevated installer is running. A refusal throws
    /// instead, and HandleHelper then signals failed.
    /// </summary>
    static void UpdateController(string[] args)
    {
        var install = InstallFlag + " --wait-for-exit " + Argument(args, "--wait-for-exit");
        if (args.Contains("--wait-for-launcher"))
            install += " --wait-for-launcher " + Argument(args, "--wait-for-launcher");
        using var helper = StartHelper(Application.ExecutablePath, install, true);
        Signal(args, "--ready");
        helper.WaitForExit();
        if (helper.ExitCode != 0) throw new IOException("La actualización no se instaló. El ejecutable anterior se conserva; vuelve a abrirlo.");
        if (ExecutableInstaller.Hash(Application.ExecutablePath) != ExecutableInstaller.Hash(InstalledExecutable))
            throw new IOException("No se pudo verificar la versión instalada.");
        InstallationReferenceRepair.User(InstalledExecutable);
        StartInstalled(Array.Empty<string>());
    }
}
