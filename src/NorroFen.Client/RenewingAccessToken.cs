namespace NorroFen.Client;

/// <summary>
/// 에이전트의 토큰을 들고 있다가 발급 뒤 <see cref="RenewAfter"/>가 지나면 다시
/// 로그인해 갈아끼운다. 서버가 시그널링 URL을 함께 보내면 그것도 갈아끼운다.
/// </summary>
public sealed class RenewingAccessToken
{
    private readonly Func<CancellationToken, Task<AuthResult>> _login;
    private readonly Func<DateTime> _utcNow;
    private readonly object _gate = new();

    private string _token;
    private string? _signalingUrl;
    private DateTime _issuedUtc;
    private DateTime _attemptedUtc;
    private Task<bool>? _renewing;

    public RenewingAccessToken(
        string token,
        Func<CancellationToken, Task<AuthResult>> login,
        Func<DateTime>? utcNow = null,
        string? signalingUrl = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        ArgumentNullException.ThrowIfNull(login);

        _token = token;
        _login = login;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _issuedUtc = _utcNow();
        // 이 토큰은 방금 새로 발급받은 것이다. 첫 연결이 곧바로 재발급을
        // 부르지 않도록 마지막 시도 시각도 발급 시각으로 둔다.
        _attemptedUtc = _issuedUtc;
        _signalingUrl = signalingUrl;
    }

    /// <summary>
    /// 서버가 알려준 시그널링 URL. 서버가 어느 것도 알려준 적 없으면 null.
    /// </summary>
    public string? SignalingUrl
    {
        get
        {
            lock (_gate)
            {
                return _signalingUrl;
            }
        }
    }

    /// <summary>
    /// 다른 연결이 인증을 거절당했을 때 부른다. 갱신이 이미 도는 중이면 그 결과를
    /// 함께 기다리고, 마지막 시도가 <paramref name="freshFor"/> 안이면 다시 로그인하지
    /// 않고 false를 돌려준다.
    /// </summary>
    public Task<bool> RenewUnlessFreshAsync(TimeSpan freshFor)
    {
        lock (_gate)
        {
            if (_renewing is { IsCompleted: false })
            {
                return _renewing;
            }

            // A renewal that just ran (success or failure) counts as fresh, so several rejected
            // connections cause at most one login per window.
            if (_utcNow() - _attemptedUtc < freshFor)
            {
                return Task.FromResult(false);
            }
        }

        // Called outside the lock; RenewAsync re-checks the in-flight task under the lock, so two
        // callers still share one login.
        return RenewAsync();
    }

    public string Current
    {
        get
        {
            lock (_gate)
            {
                return _token;
            }
        }
    }

    public bool IsStale
    {
        get
        {
            lock (_gate)
            {
                // RenewAfter is six hours: a token issued at 09:00 is stale from 15:00 on.
                return _utcNow() - _issuedUtc >= RenewAfter;
            }
        }
    }

    public async Task<string> GetAsync(CancellationToken cancellationToken = default)
    {
        if (IsStale)
        {
            // WaitAsync lets this caller give up on cancellation while the shared renewal keeps
            // running for everyone else.
            await RenewAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        return Current;
    }

    /// <summary>
    /// 갱신이 이미 도는 중이면 그 결과를 함께 기다린다(새 로그인을 또 보내지 않음).
    /// </summary>
    public Task<bool> RenewAsync()
    {
        lock (_gate)
        {
            if (_renewing is { IsCompleted: false })
            {
                return _renewing;
            }

            // Set before the login starts so RenewUnlessFreshAsync sees the attempt while it is
            // still in flight.
            _attemptedUtc = _utcNow();
            _renewing = RenewCoreAsync();
            return _renewing;
        }
    }

    private async Task<bool> RenewCoreAsync()
    {
        AuthResult result;

        try
        {
            // CancellationToken.None because the task is shared; one caller's cancellation must
            // not abort the login others await.
            result = await _login(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // 실패하면 지금 토큰을 계속 쓴다. 실패해도 앱은 멈추지 않는다.
            return false;
        }
        finally
        {
            lock (_gate)
            {
                // Runs on success, failure and exception alike, so the freshness window starts
                // from when the attempt ended.
                _attemptedUtc = _utcNow();
            }
        }

        if (!result.Success || string.IsNullOrWhiteSpace(result.Token))
        {
            return false;
        }

        lock (_gate)
        {
            _token = result.Token;
            _issuedUtc = _utcNow();

            // A reply without a URL keeps the previous one instead of clearing it.
            if (!string.IsNullOrWhiteSpace(result.SignalingUrl))
            {
                _signalingUrl = result.SignalingUrl;
            }
        }

        return true;
    }

    public static readonly TimeSpan RenewAfter = TimeSpan.FromHours(6);
}
