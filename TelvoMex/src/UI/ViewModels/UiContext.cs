namespace TelvoMex.UI.ViewModels;

/// <summary>
/// The synchronization context a page view model was built on. Results that arrive on a capture
/// or network thread are posted back to it, so bound collections change on the UI thread; a view
/// model built without one (self-test, unit tests) applies them at once on the calling thread.
/// </summary>
internal sealed class UiContext
{
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly object _inlineGate = new();

    /// <summary>Runs <paramref name="action"/> on the captured context, or inline when there is none or we are already on it.</summary>
    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (_context is null || ReferenceEquals(SynchronizationContext.Current, _context))
        {
            // Without a UI thread, callers on several threads take turns.
            lock (_inlineGate) action();
            return;
        }
        _context.Post(static state => ((Action)state!)(), action);
    }
}
