/*
 * Decides whether a service needs a restart and runs the loop that waits for a service to stop.
 * All system access, timing and sleeping come in as delegates.
 */
namespace SyriVan.Installation;

internal static class ServiceRecoveryPolicy
{
    /// <summary>
    /// True only for an automatic service in state 1, the state the stop loop treats as finished.
    /// </summary>
    public static bool NeedsRestart(bool automatic, uint state) => automatic && state == 1;
}

internal readonly struct ServiceStopState
{
    readonly uint state;
    readonly uint accepted;
    readonly int processId;

    public ServiceStopState(uint state, uint accepted, int processId) { this.state = state; this.accepted = accepted; this.processId = processId; }

    internal uint State => state;
    internal uint Accepted => accepted;
    internal int ProcessId => processId;
}

internal static class ServiceStopTransition
{
    /// <summary>
    /// Returns false if the first query already shows state 1 and true once a later query does.
    /// Each pass records the process id for states 2 to 7 and sleeps 100 ms. A stop is requested in
    /// state 4 or 7 when bit 1 of Accepted is set. A result of 0 is not repeated, 1052, 1061 and
    /// 1062 are retried next pass, and any other result throws, as does reaching timeout.
    /// </summary>
    internal static bool Stop(Func<ServiceStopState> query, Func<int> requestStop, Action<int> rememberProcess, Action<int> delay, Func<long> now, int timeout = 45_000)
    {
        var started = now();
        var wasRunning = false;
        var requestedVisibleStop = false;
        while (true)
        {
            var status = query();
            if (status.State == 1) return wasRunning;
            wasRunning = true;
            if (now() - started >= timeout)
                throw new System.IO.IOException(
                    "SyriVanDesktop no terminó de detenerse en 45 segundos (estado " + status.State + "). No se reemplazó el ejecutable; espera o reinicia Windows e intenta de nuevo.");
            if (status.State is 2 or 3 or 4 or 5 or 6 or 7 && status.ProcessId > 0) rememberProcess(status.ProcessId);
            if (!requestedVisibleStop && status.State is 4 or 7 && (status.Accepted & 1) != 0)
            {
                var result = requestStop();
                if (result == 0) requestedVisibleStop = true;
                else if (result is not (1052 or 1061 or 1062)) throw new System.ComponentModel.Win32Exception(result);
            }
            delay(100);
        }
    }
}
