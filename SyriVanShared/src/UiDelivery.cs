namespace SyriVan.Shared;

/// <summary>
/// Runs event handlers where the program wants UI work done; the client sets Context to its UI
/// thread (clipboard work needs it). Without a context the handlers run on the caller's thread.
/// </summary>
public static class UiDelivery
{
    public static SynchronizationContext? Context { get; set; }

    /// <summary>
    /// The task completes once the handlers have run, faulted with their exception.
    /// </summary>
    public static Task Deliver<T>(Action<T>? handler, T value)
    {
        if (handler is null) return Task.CompletedTask;
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Run(object? _)
        {
            try { handler(value); done.TrySetResult(true); }
            catch (Exception ex) { done.TrySetException(ex); }
        }
        if (Context is { } context) context.Post(Run, null); else Run(null);
        return done.Task;
    }
}
