using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NorroFen.Media;

namespace NorroFen.Manager;

/// Draws decoded frames, keeping only the newest one around.
///
/// Latest-only by construction: a frame is offered, and offering the next one before
/// the UI thread has come to show the first replaces it there and then. Two frames
/// arriving back to back must never become two renders queued in sequence — that queue
/// is the latency the codec was chosen to remove.
///
/// The bitmap is kept between frames and replaced only when the frame size changes.
/// The generation is checked once, at the top of a render, and each frame is released
/// exactly once.
sealed class VideoPresenter
{
    private readonly Dispatcher _dispatcher;
    private readonly Action<WriteableBitmap, int, int> _show;
    private readonly Func<int> _currentGeneration;
    private int _scheduled;
    private int _presented;
    private Pending? _pending;
    private sealed record Pending(DecodedFrame Frame, int Generation, long OfferedAt);

    readonly VideoReceiveStats? _stats;
    public VideoPresenter(Dispatcher dispatcher, Action<WriteableBitmap, int, int> show,
                          Func<int> currentGeneration, VideoReceiveStats? stats = null)
    {
        _dispatcher = dispatcher; _show = show; _currentGeneration = currentGeneration; _stats = stats;
    }

    /// Called with a picture to put up. Anything still waiting to be shown is
    /// replaced — latest only — and the frame no longer needed goes back to its pool.
    public void Offer(DecodedFrame frame, int generation)
    {
        // The swap and the release make each frame superseded before it is rendered go back to its
        // pool exactly once, on the offering thread.
        var previous = Interlocked.Exchange(ref _pending, new Pending(
            frame, generation, Stopwatch.GetTimestamp()));
        previous?.Frame.Release();
        _stats?.RecordOffer(previous is not null);
        // Only the first offer since the last render schedules one; later offers just replace the
        // pending frame that render will pick up.
        if (Interlocked.CompareExchange(ref _scheduled, 1, 0) == 0)
            _dispatcher.BeginInvoke(new Action(Render));
    }

    /// How many frames reached the surface since the last call — the number behind the
    /// "fps" the screen reports.
    public int TakePresentedCount() => Interlocked.Exchange(ref _presented, 0);

    /// Called on the UI thread when the picture leaves the screen for any reason — the
    /// link dropped, JPEG replaced video, the host's screen went dark, the window closed.
    /// Any frame still waiting to be drawn is returned along with its buffer, so nothing
    /// from the old picture can paint over a later one.
    public void Reset()
    {
        // Releasing the frame through the swap means a render already running cannot get the same
        // frame and release it twice.
        Interlocked.Exchange(ref _pending, null)?.Frame.Release();
        _bitmap = null;
    }

    WriteableBitmap? _bitmap;

    void Render()
    {
        // The flag is cleared before the pending frame is taken, so an offer that lands in between
        // schedules a new render instead of being stranded.
        Volatile.Write(ref _scheduled, 0);
        var pending = Interlocked.Exchange(ref _pending, null);
        if (pending is null) return;
        var frame = pending.Frame;
        try
        {
            // A frame from an older generation is dropped here, but still released by the finally
            // block.
            if (pending.Generation != _currentGeneration()) return;

            // One bitmap for the life of the surface; a new one only when the frame size
            // changes.
            if (_bitmap is null ||
                _bitmap.PixelWidth != frame.Width || _bitmap.PixelHeight != frame.Height)
            {
                _bitmap = new WriteableBitmap(frame.Width, frame.Height,
                    96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            }
            var paintStart = Stopwatch.GetTimestamp();
            _bitmap.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height),
                frame.Bgra, frame.Stride, 0);
            _stats?.RecordPresent(pending.OfferedAt,
                Stopwatch.GetElapsedTime(paintStart), frame.Width, frame.Height);
            _show(_bitmap, frame.Width, frame.Height);
            Interlocked.Increment(ref _presented);
        }
        catch (Exception ex)
        {
            // A picture that cannot be shown is not a reason to take the session down.
            ManagerLog.Warn($"[영상] 그림을 올리지 못했다: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            frame.Release();
        }
    }
}
