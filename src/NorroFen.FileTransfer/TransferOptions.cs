/*
 * Holds the chunk, window, acknowledgement and timing values for a transfer, with Default as one
 * shared instance of the initial values and Validate checking ranges.
 */
namespace NorroFen.FileTransfer;

/// <summary>전송 튜닝값.</summary>
public sealed class TransferOptions
{
    /// <summary>기본 프로필(64 KiB, 8청크 윈도우, ACK 4).</summary>
    public static TransferOptions Default { get; } = new();

    public int ChunkSize { get; init; } = 65536;
    public int Window { get; init; } = 8;
    public int AckEvery { get; init; } = 4;
    public TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan ProgressInterval { get; init; } = TimeSpan.FromMilliseconds(200);

    /// <summary>프로토콜이 허용하는 범위를 벗어나면 예외.</summary>
    public void Validate()
    {
        // The upper bound is 2 MiB (2 × 1024 × 1024).
        if (ChunkSize is < 1 or > 2097152)
        {
            throw new ArgumentException("ChunkSize 가 범위를 벗어났습니다.");
        }

        // The defaults pass because AckEvery 4 lies between 1 and Window 8.
        if (Window is < 1 || AckEvery is < 1 || AckEvery > Window)
        {
            throw new ArgumentException("AckEvery 는 1 이상 Window 이하여야 합니다.");
        }
    }
}
