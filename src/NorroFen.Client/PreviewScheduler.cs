/*
 * Returns the slots of visible preview tiles that are due for a new request now, based on a
 * millisecond clock reading.
 */
namespace NorroFen.Client;

public sealed class PreviewScheduler
{
    private readonly int _intervalMs;

    // intervalMs <= 0 이면 매 틱 전송돼 미리보기가 제어 채널을 막는다.
    public PreviewScheduler(int intervalMs)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(intervalMs, 1);

        _intervalMs = intervalMs;
    }

    public IReadOnlyList<int> DueTiles(IReadOnlyList<TileClock> visible, long nowMs)
    {
        ArgumentNullException.ThrowIfNull(visible);

        var due = new List<int>();

        foreach (var tile in visible)
        {
            if (tile.RequestInFlight)
            {
                continue;
            }

            // A zero LastResponseMs means the tile has had no response yet, so it is due at once.
            // Otherwise the larger of the two intervals applies: interval 500, tile minimum 2000,
            // last 10000 and now 11500 gives 1500 < 2000, so the tile is not due.
            if (tile.LastResponseMs == 0
                || nowMs - tile.LastResponseMs >= Math.Max(_intervalMs, tile.MinIntervalMs))
            {
                due.Add(tile.Slot);
            }
        }

        return due;
    }
}
