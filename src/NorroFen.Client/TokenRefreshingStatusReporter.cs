/*
 * Wraps a status reporter so that a 401 reply triggers one token exchange, a new reporter built
 * from that token, and a single resend through it. The new reporter replaces the current one for
 * all later calls. Each reporter built here is kept in a list for disposal, and the initial one is
 * never added to that list. A failed exchange blocks further exchanges for RetryAfterFailure, and
 * during that time any 401 is rethrown without calling the exchange.
 */
using System.Net;

namespace NorroFen.Client;

/// <summary>
/// 상태 보고가 인증 거절(401)을 받으면 토큰을 새로 교환해 보고기를 갈아끼우고
/// 한 번 더 보낸다.
/// </summary>
public sealed class TokenRefreshingStatusReporter : IMachineStatusReporter, IDisposable
{
    // 토큰 교환에 실패하면 이 시간 동안 다시 교환하지 않는다.
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(5);

    private readonly Func<CancellationToken, Task<string?>> _exchange;
    private readonly Func<string, IMachineStatusReporter> _create;
    private readonly TimeProvider _clock;
    private readonly List<IMachineStatusReporter> _created = [];
    private IMachineStatusReporter _current;
    /// <summary>
    /// Null means there is no backoff; otherwise it holds the earliest time another exchange may
    /// run.
    /// </summary>
    private DateTimeOffset? _nextExchange;

    public TokenRefreshingStatusReporter(
        IMachineStatusReporter initial,
        Func<CancellationToken, Task<string?>> exchange,
        Func<string, IMachineStatusReporter> create,
        TimeProvider? clock = null)
    {
        _exchange = exchange;
        _create = create;
        _clock = clock ?? TimeProvider.System;
        _current = initial;
    }

    public async Task<int?> ReportStatusAsync(
        int slot,
        string installationId,
        MachineStatus status,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await _current.ReportStatusAsync(slot, installationId, status, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            if (!await RefreshAsync(cancellationToken).ConfigureAwait(false))
            {
                // Rethrowing passes the original 401 to the caller when no new token could be
                // obtained.
                throw;
            }
        }

        // 새 토큰으로 한 번 더 보낸다.
        return await _current.ReportStatusAsync(slot, installationId, status, cancellationToken).ConfigureAwait(false);
    }

    // 토큰을 한 번 교환해 보고기를 갈아끼운다. 실패하면 false를 돌려주고 잠시 물러선다.
    private async Task<bool> RefreshAsync(CancellationToken cancellationToken)
    {
        // Example: a failure at time t blocks until t+5 min, so a 401 at t+3 min returns false
        // here without calling the exchange.
        if (_nextExchange is { } blockedUntil && _clock.GetUtcNow() < blockedUntil)
        {
            return false;
        }

        string? token;

        try
        {
            token = await _exchange(cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            // 서버 장애·인터넷 끊김은 교환 실패로 다룬다.
            token = null;
        }

        // Both a null token and a network failure start the backoff. A cancellation or any other
        // exception from the exchange propagates instead and leaves _nextExchange unchanged.
        if (token is null)
        {
            _nextExchange = _clock.GetUtcNow() + RetryAfterFailure;
            return false;
        }

        // Success clears the backoff, so the next 401 may exchange right away.
        _nextExchange = null;
        _current = _create(token);
        _created.Add(_current);
        return true;
    }

    /// <summary>
    /// Only reporters created by RefreshAsync are disposed; the initial reporter is not disposed
    /// here.
    /// </summary>
    public void Dispose()
    {
        foreach (var reporter in _created)
        {
            (reporter as IDisposable)?.Dispose();
        }

        _created.Clear();
    }
}
