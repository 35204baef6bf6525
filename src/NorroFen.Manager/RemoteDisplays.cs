namespace NorroFen.Manager;

using NorroFen.Core;

/// <summary>원격 모니터 목록과 선택을 다루고, 재연결 뒤에도 선택을 이어 간다.</summary>
/// <remarks>
/// 제어 채널이 준비된 뒤에만 <see cref="OnControlReady"/> 가 불리고, 그 전에 온 목록은 버린다.
/// </remarks>
public sealed class RemoteDisplays
{
    private readonly Func<ReadOnlyMemory<byte>, Task> _sendControl;
    private readonly Action<string> _log;
    private readonly object _gate = new();

    private DisplayList? _list;
    private byte? _wanted;
    private bool _ready;

    public RemoteDisplays(Func<ReadOnlyMemory<byte>, Task> sendControl, Action<string> log)
    {
        _sendControl = sendControl;
        _log = log;
    }

    /// <summary>목록이 바뀌면 불린다 — 수신 스레드에서 불릴 수 있다. 화면을 그리는 쪽이 <c>Dispatcher</c> 로 옮긴다.</summary>
    public event Action? Changed;

    /// <summary>지금 알려진 목록이다. 아직 모르면 null 이다.</summary>
    public DisplayList? List
    {
        get { lock (_gate) { return _list; } }
    }

    /// <summary>고를 여지가 있는가 — 모니터가 둘 이상일 때만.</summary>
    public bool IsAvailable => List?.Displays is { Count: >= 2 };

    /// <summary>제어 채널이 준비됐다 — 기억해 둔 선택을 보낸다.</summary>
    public void OnControlReady()
    {
        byte index;
        lock (_gate)
        {
            _ready = true;
            // With no remembered choice, 255 is sent as the selection.
            index = _wanted.GetValueOrDefault(255);
        }

        Send(new DisplaySelect(index));
    }

    /// <summary>링크가 떨어졌다 — 옛 연결의 목록을 버린다.</summary>
    /// <param name="pcChanged">PC 가 바뀌었으면 기억해 둔 선택도 지운다.</param>
    public void OnControlLost(bool pcChanged = false)
    {
        bool announce;
        lock (_gate)
        {
            _ready = false;
            // Changed is raised only if a list was actually dropped, so repeated losses stay
            // silent.
            announce = _list is not null;
            _list = null;
            if (pcChanged)
            {
                _wanted = null;
            }
        }

        if (announce)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>목록이 왔다 — 제어 채널이 준비되기 전이면 버린다.</summary>
    public void OnList(DisplayList list)
    {
        ArgumentNullException.ThrowIfNull(list);
        lock (_gate)
        {
            if (!_ready)
            {
                return;
            }

            _list = list;
            // The Agent's own selection becomes the remembered choice, so it survives a reconnect
            // to the same PC.
            _wanted = (byte)list.Selected;
        }

        Changed?.Invoke();
    }

    /// <summary>고른다. <paramref name="index"/> 는 목록 안의 번호이고, 이미 고른 것이면 아무 일도 하지 않는다.</summary>
    public void Select(int index)
    {
        lock (_gate)
        {
            // Out-of-range or already-selected indexes do nothing. Without a list nothing can be
            // chosen.
            if (_list is null || index < 0 || index >= _list.Displays.Count || index == _list.Selected)
            {
                return;
            }

            _wanted = (byte)index;
        }

        // Logs are shown 1-based to match Label.
        _log($"[모니터] {index + 1}번 모니터로 바꿉니다");
        Send(new DisplaySelect((byte)index));
    }

    /// <summary>모니터 항목에 쓰는 이름이다.</summary>
    public static string Label(int index, DisplayEntry entry) =>
        $"모니터 {index + 1}{(entry.Primary ? " · 주 모니터" : string.Empty)} ({entry.Bounds.Width}×{entry.Bounds.Height})";

    /// <remarks>
    /// <c>fire-and-forget</c>: 보내기 실패는 로그로만 남긴다.
    /// </remarks>
    private void Send(DisplaySelect request) =>
        _sendControl(request.Serialize()).ContinueWith(
            t => _log($"[모니터] 요청을 보내지 못했습니다: {t.Exception?.GetBaseException().Message}"),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
}
