/*
 * Init-only policy values with defaults; every value can be set once at creation and stays fixed
 * afterwards, and `Default` is a single shared instance.
 */
using System.Collections.Concurrent;

namespace NorroFen.FileTransfer;

/// <summary>
/// PC 탐색기 기능 정책 (설정에서 읽은 값).
/// </summary>
public sealed class RemoteFileServiceOptions
{
    public static RemoteFileServiceOptions Default { get; } = new();
    public bool Enabled { get; init; } = true;
    public string DisabledMessage { get; init; } = FileErrors.Describe(FileErrorCode.Disabled);
    public int MaxListEntries { get; init; } = 5000;
    public int MaxManifestItems { get; init; } = 20000;
    public TimeSpan BusyRetryTimeout { get; init; } = TimeSpan.FromSeconds(4);
    public TransferOptions Transfer { get; init; } = TransferOptions.Default;
}
