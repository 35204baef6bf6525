namespace NorroFen.Manager;

/// <summary>
/// 수신 쪽 비디오 폭 자동 조정의 순수 표. 손실이 오면 실제 수신량을 보고 폭을 낮추고,
/// 손실·변경 뒤 8초 조용하면 15%(최소 +1)씩 높여 기준선까지 복귀한다(빠른 감소·느린 증가). 시각은 호출하는 쪽이 마이크로초로 넘긴다.
/// </summary>
internal sealed class VideoBitrateGovernor
{
    /// <summary>감소 1회 뒤 다음 감소까지의 최소 간격(3초).</summary>
    public const long LowerCooldownUs = 3_000_000;

    /// <summary>마지막 손실·변경 뒤 이만큼(8초) 조용해야 회복이 시작된다.</summary>
    public const long RaiseAfterUs = 8_000_000;

    /// <summary>이 아래로는 낮추지 않는다(1000kbps).</summary>
    public const int MinCapKbps = 1_000;

    /// <summary>한 번 내릴 때 남기는 백분율(70%).</summary>
    public const int LowerPercent = 70;

    /// <summary>한 번 올릴 때 곱하는 백분율(+15%).</summary>
    public const int RaisePercent = 115;

    private int _ceilingKbps;
    private int _capKbps;
    private int _receivedKbps;
    private long? _lastChangeUs;
    private long? _lastCongestionUs;

    /// <summary>폭을 되돌릴 때 쓰는 기준선(요청한 값)이다. 0은 기준이 아직 들어오지 않았다는 뜻이다.</summary>
    public int CeilingKbps => _ceilingKbps;

    /// <summary>지금 단말에 건 폭. 0은 건 값이 없다는 뜻이다.</summary>
    public int CapKbps => _capKbps;

    /// <summary>설정이 바뀌어 새로 건 직후에 처음부터 다시 잰다.</summary>
    public void Reset()
    {
        _ceilingKbps = 0;
        _capKbps = 0;
        _receivedKbps = 0;
        _lastChangeUs = null;
        _lastCongestionUs = null;
    }

    /// <summary>상태통지가 들어올 때마다 건 폭과 기준선을 맞춘다.</summary>
    public void OnNotice(int capKbps, int ceilingKbps)
    {
        _ceilingKbps = Math.Max(0, ceilingKbps);
        _capKbps = Math.Max(0, capKbps);
    }

    /// <summary>구간 창의 실제 수신량(kbps)을 지수평활해 둔다. 한순간의 출렁임이 폭을 흔들지 않게 한다.</summary>
    public void OnWindow(int receivedKbps)
    {
        if (receivedKbps <= 0) return;
        // Weights are 70% old and 30% new: 2000 then 1000 gives (14000+3000)/10 = 1700. The first
        // sample is taken as is.
        _receivedKbps = _receivedKbps == 0 ? receivedKbps : (_receivedKbps * 7 + receivedKbps * 3) / 10;
    }

    /// <summary>손실 한 건. 쿨다운을 지켜 내린 값이 있으면 돌려준다.</summary>
    public int? OnCongestion(long nowUs)
    {
        // Loss is recorded even when no cut follows, so it still delays the next raise.
        _lastCongestionUs = nowUs;
        // 기준선이 없으면 내릴 수 없다.
        if (_ceilingKbps == 0) return null;
        // 건 폭이 있으면 감소 사이의 쿨다운을 지킨다.
        // _capKbps==0은 건 폭이 없다는 뜻이니, 돌아보지 않고 바로 내린다.
        if (_capKbps != 0 && _lastChangeUs is { } last && nowUs - last < LowerCooldownUs) return null;

        // A cap above the ceiling is bounded by the ceiling.
        var basis = _capKbps == 0 ? _ceilingKbps : Math.Min(_capKbps, _ceilingKbps);
        // 실제 수신량이 더 낮으면 그 값을 기준으로 내린다.
        var discounted = _receivedKbps == 0 ? basis : Math.Min(basis, _receivedKbps);
        // The floor is MinCapKbps, but never above the basis. A basis of 3000 with 2000 received
        // gives max(1000, 1400) = 1400; a basis of 800 gives 800.
        var next = Math.Max(Math.Min(MinCapKbps, basis), discounted * LowerPercent / 100);
        // A cut that would not lower the current cap is dropped, and the cooldown clock is not
        // restarted.
        if (_capKbps != 0 && next >= _capKbps) return null;

        _capKbps = next;
        _lastChangeUs = nowUs;
        return next;
    }

    /// <summary>안정 구간(마지막 손실·변경 뒤 8초, 더 늦은 쪽)을 넘기면 15%(최소 +1)씩 올린다. 기준선을 넘지는 않는다.</summary>
    public int? Tick(long nowUs)
    {
        // 낮춘 적이 없거나(제한 없음) 기준선에 닿았으면 올릴 것이 없다.
        if (_capKbps == 0 || _ceilingKbps == 0 || _capKbps >= _ceilingKbps) return null;
        // The first tick after a cap arrives through OnNotice, with no change recorded, only
        // starts the quiet clock.
        if (_lastChangeUs is not { } last) { _lastChangeUs = nowUs; return null; }
        // 마지막 변경과 마지막 손실 중 늦은 쪽에서 8초를 잰다.
        var calm = Math.Max(last, _lastCongestionUs ?? last);
        if (nowUs - calm < RaiseAfterUs) return null;

        // For a cap of 5 the 15% step rounds to 5, so +1 forces progress. A cap of 2000 gives
        // 2300, clamped to the ceiling.
        _capKbps = Math.Min(_ceilingKbps, Math.Max(_capKbps + 1, _capKbps * RaisePercent / 100));
        _lastChangeUs = nowUs;
        return _capKbps;
    }
}
