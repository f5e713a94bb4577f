/*
 * Runs a background thread that calls the window-opening callback each time the supplied handle is
 * signalled, until Dispose sets a private stop event and joins the thread. Start may be called
 * only once, and Dispose never disposes the request handle, which stays owned by the caller.
 */
using SyriVan.Installation;

namespace SyriVan.Client;

sealed class ActivationListener : IDisposable
{
    readonly EventWaitHandle request;
    readonly ManualResetEvent stopping = new(false);
    Thread? worker;
    int disposed;
    public ActivationListener(EventWaitHandle request) { this.request = request; }

    public void Start(Action openWindow)
    {
        if (Volatile.Read(ref disposed) != 0) throw new ObjectDisposedException(nameof(ActivationListener));
        if (worker != null) throw new InvalidOperationException("La escucha ya está iniciada.");
        worker = new(() => {
            var handles = new WaitHandle[] { stopping, request };
            while (WaitHandle.WaitAny(handles) == 1) {
                // Rechecks the stop event so that a stop arriving while a request was pending
                // skips the callback.
                if (stopping.WaitOne(0)) break;
                try { openWindow(); }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }
        }) { IsBackground = true, Name = "SyriVan Activation" };
        worker.Start();
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stopping.Set();
        worker?.Join();
        stopping.Dispose();
    }
}
