using NorroFen.Core;

namespace NorroFen.Manager;

/// <summary>
/// 송신 모드 업그레이드.
/// </summary>
public sealed class SessionUpgrade
{
    private readonly Func<string, IReadOnlyList<string>, Task<bool>> _connect;
    private readonly Action<ConnectMode> _report;

    /// <summary>
    /// 이 쪽 송신 모드.
    /// </summary>
    public ConnectMode Mode { get; private set; } = ConnectMode.Relay;

    /// <summary>
    /// 업그레이드 상태를 만든다.
    /// </summary>
    /// <param name="connect">후보로 붙어 보아 성공 여부를 돌려준다</param>
    /// <param name="report">상대에게 알리는 일</param>
    public SessionUpgrade(Func<string, IReadOnlyList<string>, Task<bool>> connect, Action<ConnectMode> report)
    {
        _connect = connect;
        _report = report;
    }

    /// <summary>
    /// 송신 모드가 정해지면 알림.
    /// </summary>
    public event Action<ConnectMode>? ModeChanged;

    /// <summary>
    /// 상대 후보.
    /// </summary>
    public async Task OnCandidatesAsync(string nonce, IReadOnlyList<string> endpoints)
    {
        // Once Direct, new candidates are ignored until OnDirectClosed drops back to Relay.
        if (Mode == ConnectMode.Direct)
        {
            return;
        }
        var ok = await _connect(nonce, endpoints).ConfigureAwait(false);
        // A failed attempt falls to Relay even from Punch.
        Set(ok ? ConnectMode.Direct : ConnectMode.Relay);
    }

    /// <summary>
    /// 직접 연결이 닫혔다.
    /// </summary>
    public void OnDirectClosed()
    {
        if (Mode == ConnectMode.Direct)
        {
            Set(ConnectMode.Relay);
        }
    }

    /// <summary>
    /// 구멍이 뚫렸다.
    /// </summary>
    public void OnPunched()
    {
        // Direct outranks Punch, so a punch never downgrades it.
        if (Mode == ConnectMode.Direct)
        {
            return;
        }
        Set(ConnectMode.Punch);
    }

    /// <summary>
    /// 구멍이 닫혔다.
    /// </summary>
    public void OnPunchClosed()
    {
        if (Mode == ConnectMode.Punch)
        {
            Set(ConnectMode.Relay);
        }
    }

    private void Set(ConnectMode mode)
    {
        // Repeating Direct or Punch is swallowed, but Relay always reports again, so a failed
        // candidate attempt is announced even when already on Relay.
        if (Mode == mode && mode != ConnectMode.Relay)
        {
            return;
        }
        Mode = mode;
        // The peer is told before local ModeChanged listeners run.
        _report(mode);
        ModeChanged?.Invoke(mode);
    }
}
