using System.Linq;
using NorroFen.FileTransfer;
using System.Globalization;
namespace NorroFen.Clipboard;

/// <summary>
/// 파일 붙여넣기 스테이징. Agent 가 세션마다 한 번 만들고 끌 때 통째로 지운다. 붙여넣기 한 건마다 새 슬롯
/// ([1], [2], …)을 다운로드 목적지로 만들고, 받은 뒤 탑레벨 이름으로 CF_HDROP 을 건다 — 슬롯마다 목적지가 달라
/// 붙여넣기끼리 겹치지 않는다.
/// <para>세션 시작(<see cref="CreateSession"/>)의 정리 스윕은 부모 아래에서 <see cref="StaleAge"/> 이상 지난 폴더를
/// 지운다.</para>
/// </summary>
public sealed class ClipboardStaging : IDisposable
{
    /// <summary>정리 스윕이 지우는 나이 기준.</summary>
    public static readonly TimeSpan StaleAge = TimeSpan.FromHours(24);

    private readonly object _gate = new();
    private readonly List<string> _slots = [];
    private int _next;
    private bool _disposed;

    public ClipboardStaging(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        Root = Path.GetFullPath(root);
    }

    /// <summary>이 세션의 스테이징 폴더.</summary>
    public string Root { get; }

    /// <summary>스테이징 상위 기본 폴더.</summary>
    public static string DefaultParent(string leaf) => Path.Combine(Path.GetTempPath(), "LandaRia", leaf);

    /// <summary>세션 스테이징을 만든다 — 부모의 옛 폴더를 먼저 치운다.</summary>
    public static ClipboardStaging CreateSession(string parent)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(parent);
        SweepStale(parent, StaleAge, DateTime.UtcNow);
        // Each session gets a fresh random folder, so two agents sharing the parent never collide.
        return new ClipboardStaging(Path.Combine(parent, Guid.NewGuid().ToString("N")));
    }

    /// <summary>
    /// <paramref name="parent"/> 바로 아래에서 마지막 수정이 <paramref name="maxAge"/> 보다 오래된 폴더를 지운다.
    /// 지운 개수를 돌려준다.
    /// </summary>
    public static int SweepStale(string parent, TimeSpan maxAge, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(parent);
        string[] subdirectories;
        try
        {
            if (!Directory.Exists(parent))
                return 0;
            subdirectories = Directory.GetDirectories(parent);
        }
        catch (Exception ex) when (FileErrors.IsFileSystemError(ex))
        {
            return 0;
        }

        var removed = 0;
        foreach (var dir in subdirectories)
        {
            try
            {
                // Age is last-write time, so a folder written within maxAge survives; a folder
                // that cannot be read or deleted is skipped and not counted.
                if (nowUtc - Directory.GetLastWriteTimeUtc(dir) > maxAge && TryDeleteDirectory(dir))
                    removed++;
            }
            catch (Exception ex) when (FileErrors.IsFileSystemError(ex))
            {
            }
        }

        return removed;
    }

    /// <summary>붙여넣기 한 건마다 새 슬롯을 만든다 — 다운로드 목적지이자 CF_HDROP 의 원천.</summary>
    public string NewSlot()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Slots are numbered 1, 2, 3… per session; numbers are never reused, even after
            // Delete.
            var slot = Path.Combine(Root, (++_next).ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(slot);
            _slots.Add(slot);
            return slot;
        }
    }

    /// <summary>이 스테이징이 만든 슬롯인가.</summary>
    public bool IsSlot(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        lock (_gate)
            return _slots.Exists(s => string.Equals(s, path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary><c>.part</c> 파일을 뺀 탑레벨 이름(정렬). 붙여넣기 스테이징과 CF_HDROP 이 쓴다.</summary>
    public static IReadOnlyList<string> TopLevelEntries(string slot)
    {
        ArgumentNullException.ThrowIfNull(slot);
        var entries = Directory.GetFileSystemEntries(slot)
            .Where(p => !p.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
            .ToList();
        entries.Sort(StringComparer.Ordinal);
        return entries;
    }

    /// <summary>슬롯 하나를 지운다 — 전송 실패 등으로 받은 파일을 남기지 않는다.</summary>
    public void Delete(string slot)
    {
        lock (_gate)
        {
            var index = _slots.FindIndex(s => string.Equals(s, slot, StringComparison.OrdinalIgnoreCase));
            // A slot whose deletion failed stays registered, so DeleteAllExcept or Dispose retries
            // it later.
            if (index >= 0 && TryDeleteDirectory(_slots[index]))
                _slots.RemoveAt(index);
        }
    }

    /// <summary>받아 낸 슬롯([keep])만 남기고 지운다 — 옛 붙여넣기의 슬롯·실패로 남은 조각을 치운다.</summary>
    public void DeleteAllExcept(string keep)
    {
        lock (_gate)
            _slots.RemoveAll(s => !string.Equals(s, keep, StringComparison.OrdinalIgnoreCase) && TryDeleteDirectory(s));
    }

    /// <summary>통째로 지운다.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            _slots.Clear();
            // Root is deleted recursively, taking any slots whose own deletion had failed.
            TryDeleteDirectory(Root);
        }
    }

    private static bool TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            return true;
        }
        catch (Exception ex) when (FileErrors.IsFileSystemError(ex))
        {
            return false;
        }
    }
}
