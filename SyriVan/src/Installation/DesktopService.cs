using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SyriVan.Installation;

/// <summary>Installs, repoints, stops and removes the "SyriVanDesktop" service.</summary>
internal static class DesktopServiceInstall
{
    const string InstallFlag = "--install-desktop-service";
    const string RemoveFlag = "--remove-desktop-service";

    /// <summary>Exit code 0 on success, 2 on failure (shown), like the other helper switches.</summary>
    internal static bool Handle(string[] args)
    {
        // Only the first argument is checked; any other value returns false so other switch
        // handlers can claim it.
        if (args.Length == 0 || (args[0] != InstallFlag && args[0] != RemoveFlag)) return false;
        try
        {
            if (args[0] == InstallFlag) Enable();
            else Remove();
            Environment.ExitCode = 0;
        }
        catch (Exception exception)
        {
            // Every exception, not only service-manager errors, is shown and turned into exit code
            // 2; the switch still counts as handled.
            MessageBox.Show(exception.Message, "SyriVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Environment.ExitCode = 2;
        }
        return true;
    }

    /// <summary>The command line the service must have: the installed EXE with the service switch.</summary>
    static string Command => InstallationPaths.Quote(ProgramInstallation.InstalledExecutable) + " " + DesktopServiceManager.Switch;

    /// <summary>
    /// True when the service is missing or its binary path differs from Command, ignoring case and
    /// surrounding whitespace, so other arguments or an old location also count.
    /// </summary>
    internal static bool NeedsRepair
    {
        get
        {
            using var manager = DesktopServiceManager.Manager(DesktopServiceManager.Connect);
            using var service = DesktopServiceManager.Service(manager, DesktopServiceManager.QueryConfig);
            return service == null || !string.Equals(DesktopServiceManager.Config(service).Binary.Trim(), Command, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Stops the service and waits for its process to end, so the EXE is no longer locked. Returns
    /// whether it was running; a missing service was not.
    /// </summary>
    internal static bool StopForUpdate()
    {
        using var manager = DesktopServiceManager.Manager(DesktopServiceManager.Connect);
        // Only query and stop rights are requested; a missing service gives null and reports "not
        // running".
        using var service = DesktopServiceManager.Service(manager, DesktopServiceManager.QueryStatus | DesktopServiceManager.StopAccess);
        if (service == null) return false;
        var processes = new HashSet<int>();
        var clock = Stopwatch.StartNew();
        // Control code 1 is stop. The callback returns 0 on success or the last Win32 error, which
        // ServiceStopTransition either retries or throws. Process IDs go into a set so each is
        // waited for once.
        var running = ServiceStopTransition.Stop(() => DesktopServiceManager.Status(service),
            () => DesktopServiceManager.ControlService(service, 1, out _) ? 0 : Marshal.GetLastWin32Error(),
            id => processes.Add(id), Thread.Sleep, () => clock.ElapsedMilliseconds);
        // Each process gets up to 45 s, and a timeout is not reported. GetProcessById throws
        // ArgumentException when the process has already exited, which counts as ended.
        foreach (var id in processes)
            try { using var process = Process.GetProcessById(id); process.WaitForExit(45_000); }
            catch (ArgumentException) { }
        return running;
    }

    /// <summary>Creates the service, or repoints an existing one, to the installed EXE, automatic, and starts it.</summary>
    internal static void Enable()
    {
        // Create rights are needed only when the service does not exist yet.
        using var manager = DesktopServiceManager.Manager(DesktopServiceManager.Connect | DesktopServiceManager.CreateAccess);
        var service = DesktopServiceManager.Service(manager, DesktopServiceManager.ChangeConfig | DesktopServiceManager.StartAccess);
        try
        {
            // New services are own-process (0x10), automatic start (2), normal error control (1),
            // with no account given. For an existing service, uint.MaxValue keeps the type and
            // error control, and only the start type and binary are rewritten.
            if (service == null)
            {
                service = DesktopServiceManager.CreateServiceW(manager, DesktopServiceManager.Name, "SyriVan escritorio",
                    DesktopServiceManager.ChangeConfig | DesktopServiceManager.StartAccess, 0x10, 2, 1, Command, null, IntPtr.Zero, null, null, null);
                // CreateServiceW returns an invalid handle on failure; Failure must read the last
                // error before any other native call.
                if (service.IsInvalid) throw DesktopServiceManager.Failure("crear");
            }
            else if (!DesktopServiceManager.ChangeServiceConfigW(service, uint.MaxValue, 2, uint.MaxValue, Command, null, IntPtr.Zero, null, null, null, null))
                throw DesktopServiceManager.Failure("configurar");
            // 1056: already running.
            if (!DesktopServiceManager.StartServiceW(service, 0, IntPtr.Zero) && Marshal.GetLastWin32Error() != 1056)
                throw DesktopServiceManager.Failure("iniciar");
        }
        finally { service?.Dispose(); }
    }

    static void Remove()
    {
        // Stopping first lets the process exit before deletion; a missing service stops nothing.
        StopForUpdate();
        using var manager = DesktopServiceManager.Manager(DesktopServiceManager.Connect);
        using var service = DesktopServiceManager.Service(manager, DesktopServiceManager.DeleteAccess);
        // A missing service is not an error, so removing twice succeeds.
        if (service != null && !DesktopServiceManager.DeleteService(service)) throw DesktopServiceManager.Failure("eliminar");
    }
}

/// <summary>Runs as the service when the service manager starts the EXE with its switch.</summary>
internal static class DesktopServiceHost
{
    static readonly ManualResetEvent stopped = new(false);
    /// <summary>
    /// The delegates are kept in static fields so the garbage collector cannot free them while
    /// native code holds their function pointers.
    /// </summary>
    static readonly DesktopServiceManager.ServiceMain main = Run;
    static readonly DesktopServiceManager.HandlerEx handler = Control;
    static IntPtr status;

    /// <summary>
    /// Consumes the service switch; exit code 2 when the service manager did not start this process.
    /// </summary>
    internal static bool Handle(string[] args)
    {
        if (args.Length == 0 || args[0] != DesktopServiceManager.Switch) return false;
        // The empty entry ends the table, as the dispatcher requires.
        var table = new[] { new DesktopServiceManager.TableEntry { Name = DesktopServiceManager.Name, Main = main }, new DesktopServiceManager.TableEntry() };
        // This blocks until the service stops. It fails when the process was not started by the
        // service manager, giving exit code 2.
        Environment.ExitCode = DesktopServiceManager.StartServiceCtrlDispatcherW(table) ? 0 : 2;
        return true;
    }

    static void Run(int count, IntPtr arguments)
    {
        status = DesktopServiceManager.RegisterServiceCtrlHandlerExW(DesktopServiceManager.Name, handler, IntPtr.Zero);
        // If registration fails, no status is ever reported.
        if (status == IntPtr.Zero) return;
        // 4 is running and 1 is stopped; between them Run blocks until a stop control sets the
        // event.
        Report(4);
        stopped.WaitOne();
        Report(1);
    }

    static int Control(int control, int type, IntPtr data, IntPtr context)
    {
        // 1: stop, 4: interrogate; 120: not implemented.
        if (control == 1) { Report(3); stopped.Set(); return 0; }
        return control == 4 ? 0 : 120;
    }

    static void Report(uint state)
    {
        // Stop is accepted only while running. The 5000 ms wait hint is sent only with stop
        // pending (3). The type matches the one the service is created with.
        var value = new DesktopServiceManager.ServiceStatus { Type = 0x10, State = state, Accepted = state == 4 ? 1u : 0, WaitHint = state == 3 ? 5000u : 0 };
        DesktopServiceManager.SetServiceStatus(status, ref value);
    }
}

/// <summary>--check-desktop-service: 0 healthy, 1 missing or needs a restart, 2 the service manager failed.</summary>
internal static class DesktopServiceChecks
{
    /// <summary>
    /// Only Win32Exception maps to 2; other exceptions propagate.
    /// </summary>
    internal static int Run()
    {
        try
        {
            using var manager = DesktopServiceManager.Manager(DesktopServiceManager.Connect);
            using var service = DesktopServiceManager.Service(manager, DesktopServiceManager.QueryConfig | DesktopServiceManager.QueryStatus);
            if (service == null) return 1;
            // Start type 2 is automatic; per the tests, an automatic service that is stopped (1)
            // needs a restart, while a manual or running one does not.
            return ServiceRecoveryPolicy.NeedsRestart(DesktopServiceManager.Config(service).Start == 2, DesktopServiceManager.Status(service).State) ? 1 : 0;
        }
        catch (Win32Exception) { return 2; }
    }
}

internal static class DesktopServiceManager
{
    internal const string Name = "SyriVanDesktop";
    internal const string Switch = "--desktop-service";
    internal const uint Connect = 0x1, CreateAccess = 0x2;
    /// <summary>
    /// These are service rights; their values overlap the manager rights above but apply to a
    /// different object.
    /// </summary>
    internal const uint QueryConfig = 0x1, ChangeConfig = 0x2, QueryStatus = 0x4, StartAccess = 0x10, StopAccess = 0x20, DeleteAccess = 0x10000;

    /// <summary>
    /// Zero and -1 are invalid handles; release goes through CloseServiceHandle.
    /// </summary>
    internal sealed class ServiceHandle() : SafeHandleZeroOrMinusOneIsInvalid(true)
    {
        protected override bool ReleaseHandle() => CloseServiceHandle(handle);
    }

    internal static ServiceHandle Manager(uint access)
    {
        var manager = OpenSCManagerW(null, null, access);
        return manager.IsInvalid ? throw Failure("abrir el administrador de servicios para") : manager;
    }

    /// <summary>Null when the service does not exist (1060).</summary>
    internal static ServiceHandle? Service(ServiceHandle manager, uint access)
    {
        var service = OpenServiceW(manager, Name, access);
        if (!service.IsInvalid) return service;
        var error = Marshal.GetLastWin32Error();
        // 1060 means the service does not exist; the error is captured first so the exception
        // reports the right code.
        return error == 1060 ? null : throw Failure("abrir", error);
    }

    /// <summary>
    /// Must run straight after the failing call, before another P/Invoke overwrites the last error.
    /// </summary>
    internal static Win32Exception Failure(string action) => Failure(action, Marshal.GetLastWin32Error());

    static Win32Exception Failure(string action, int error) =>
        new(error, "No se pudo " + action + " el servicio " + Name + " (error " + error + ").");

    internal static ServiceStopState Status(ServiceHandle service)
    {
        if (!QueryServiceStatusEx(service, 0, out var status, Marshal.SizeOf<StatusProcess>(), out _)) throw Failure("consultar");
        return new(status.State, status.Accepted, (int)status.ProcessId);
    }

    internal static (uint Start, string Binary) Config(ServiceHandle service)
    {
        // 122: the buffer is too small, which the first call is for.
        if (!QueryServiceConfigW(service, IntPtr.Zero, 0, out var needed) && Marshal.GetLastWin32Error() != 122) throw Failure("consultar");
        // needed comes from the first call; at least one byte is allocated.
        var buffer = Marshal.AllocHGlobal(Math.Max(needed, 1));
        try
        {
            if (!QueryServiceConfigW(service, buffer, needed, out _)) throw Failure("consultar");
            var config = Marshal.PtrToStructure<ServiceConfig>(buffer);
            // Binary points into the same buffer, so the string is copied before the buffer is
            // freed.
            return (config.Start, Marshal.PtrToStringUni(config.Binary) ?? "");
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ServiceStatus { public uint Type, State, Accepted, ExitCode, SpecificExitCode, CheckPoint, WaitHint; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct StatusProcess { public uint Type, State, Accepted, ExitCode, SpecificExitCode, CheckPoint, WaitHint, ProcessId, Flags; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ServiceConfig { public uint Type, Start, ErrorControl; public IntPtr Binary, Group; public uint Tag; public IntPtr Dependencies, Account, DisplayName; }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate void ServiceMain(int count, IntPtr arguments);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate int HandlerEx(int control, int type, IntPtr data, IntPtr context);

    /// <summary>
    /// Unicode so Name marshals as a wide string for the W dispatcher; a default entry marks the
    /// end of the table.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct TableEntry { public string? Name; public ServiceMain? Main; }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern ServiceHandle OpenSCManagerW(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern ServiceHandle OpenServiceW(ServiceHandle manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern ServiceHandle CreateServiceW(ServiceHandle manager, string name, string display, uint access, uint type, uint start, uint errorControl,
        string binary, string? group, IntPtr tag, string? dependencies, string? account, string? password);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool ChangeServiceConfigW(ServiceHandle service, uint type, uint start, uint errorControl, string binary, string? group,
        IntPtr tag, string? dependencies, string? account, string? password, string? display);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool QueryServiceConfigW(ServiceHandle service, IntPtr buffer, int size, out int needed);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool QueryServiceStatusEx(ServiceHandle service, int level, out StatusProcess status, int size, out int needed);
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool ControlService(ServiceHandle service, uint control, out ServiceStatus status);
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool StartServiceW(ServiceHandle service, int count, IntPtr arguments);
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool DeleteService(ServiceHandle service);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool CloseServiceHandle(IntPtr handle);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool StartServiceCtrlDispatcherW(TableEntry[] table);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern IntPtr RegisterServiceCtrlHandlerExW(string name, HandlerEx handler, IntPtr context);
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus status);
}
