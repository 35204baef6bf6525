/*
 * Makes a ClipboardStaging through the factory on the first Get and returns that same instance
 * afterwards; one lock guards creation, the Created peek and disposal, so Dispose releases only an
 * instance that was actually made.
 */
namespace NorroFen.Clipboard;

/// <summary>스테이지를 첫 요청 때 만든다. 만든 게 없으면 정리할 것도 없다.</summary>
internal sealed class LazyStaging : IDisposable
{
    private Func<ClipboardStaging>? _factory;
    private ClipboardStaging? _staging;
    private readonly object _gate = new();
    private bool _disposed;

    public LazyStaging(Func<ClipboardStaging> factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        _factory = factory;
    }

    public ClipboardStaging? Created
    {
        get { lock (_gate) { return _staging; } }
    }

    public ClipboardStaging Get()
    {
        lock (_gate)
        {
            // Get after Dispose throws rather than building a new stage.
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _staging ??= _factory!();
        }
    }

    public void Dispose()
    {
        ClipboardStaging? staging;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _factory = null;
            staging = _staging;
            _staging = null;
        }
        // Disposed outside the lock, so other callers are not held on the gate during cleanup.
        staging?.Dispose();
    }
}
