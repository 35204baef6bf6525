namespace NorroFen.Manager;

/// <summary>양쪽 창을 덮는 상황 표시의 내용입니다.</summary>
/// <remarks>
/// 출처마다 한 줄씩 들고 있고 보여 줄 때는 고정된 순서로 합칩니다 — 한 출처가 닫혀도 다른 출처의
/// 문구는 제자리에 남습니다.
/// </remarks>
public sealed class PaneErrorState
{
    /// <summary>출처의 보이는 순서입니다(세션 → 전송 상황 → 보내는 폴더 → 받는 폴더).</summary>
    private static readonly PaneErrorSource[] Order =
    [
        PaneErrorSource.Session,
        PaneErrorSource.Transfer,
        PaneErrorSource.Local,
        PaneErrorSource.Remote,
    ];

    /// <summary>
    /// One entry per source; setting a source again replaces its line rather than adding another.
    /// </summary>
    private readonly Dictionary<PaneErrorSource, string> _messages = new();

    /// <summary>남아 있는 문구를 합친 것입니다 — 보여줄 것이 없으면 빈 문자열입니다.</summary>
    public string Text => string.Join(
        Environment.NewLine,
        Order.Where(_messages.ContainsKey).Select(source => _messages[source]));

    /// <summary>보여줄 것이 하나라도 남았는지입니다.</summary>
    public bool HasAny => _messages.Count > 0;

    /// <summary>출처의 문구를 바꿉니다.</summary>
    public void Set(PaneErrorSource source, string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        _messages[source] = message;
    }

    /// <summary>해당 출처 작업이 성공했으니 그 출처를 걸던 문구를 닫습니다.</summary>
    /// <remarks>세션 문구는 그대로 두고, 전송 상황 문구는 언제나 함께 닫습니다.</remarks>
    public void Succeeded(PaneErrorSource source)
    {
        // Session messages survive any pane success and are cleared only by setting them again.
        if (source != PaneErrorSource.Session)
        {
            _messages.Remove(source);
        }

        // The transfer line goes on every success, including a session success, since any
        // completed step makes a stale transfer status misleading.
        _messages.Remove(PaneErrorSource.Transfer);
    }
}
