namespace NorroFen.Client;

/// <summary>
/// Keeps one Manager login alive: a heartbeat every interval, acted on by
/// <see cref="ManagerLoginPolicy"/>. The loop runs off the caller's thread; re-registration and
/// sign-out, which may show windows, run on the synchronization context <see cref="Start"/> was
/// called on.
/// </summary>
public sealed class ManagerLoginKeeper
{
    private const string LostMessage = "로그인이 끊겨 로그아웃되었습니다. 다시 로그인해 주세요.";

    private readonly ManagerLoginClient _client;
    private readonly Func<Task<ManagerLoginStart?>> _reregister;
    private readonly Action<string> _signOut;
    private readonly CancellationTokenSource _stop = new();
    private SynchronizationContext? _context;
    private string _loginId;
    private int _heartbeatSeconds;
    private Task _loop = Task.CompletedTask;

    public ManagerLoginKeeper(
        ManagerLoginClient client,
        string loginId,
        int heartbeatSeconds,
        Func<Task<ManagerLoginStart?>> reregister,
        Action<string> signOut)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentException.ThrowIfNullOrWhiteSpace(loginId);
        ArgumentNullException.ThrowIfNull(reregister);
        ArgumentNullException.ThrowIfNull(signOut);
        _client = client;
        _loginId = loginId;
        _heartbeatSeconds = heartbeatSeconds;
        _reregister = reregister;
        _signOut = signOut;
    }

    public void Start()
    {
        _context = SynchronizationContext.Current;
        _loop = Task.Run(() => RunAsync(_stop.Token));
    }

    /// <summary>
    /// Stops the loop and ends the login. Needs no thread of the caller's, so the UI thread may
    /// block on it.
    /// </summary>
    public async Task StopAsync()
    {
        _stop.Cancel();
        try
        {
            await _loop.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A stopped or failed loop must not keep the login from being ended.
        }

        await _client.EndAsync(_loginId).ConfigureAwait(false);
    }

    private async Task RunAsync(CancellationToken stop)
    {
        while (true)
        {
            await Task.Delay(TimeSpan.FromSeconds(_heartbeatSeconds), stop).ConfigureAwait(false);
            var beat = await _client.HeartbeatAsync(_loginId, stop).ConfigureAwait(false);
            stop.ThrowIfCancellationRequested();

            switch (ManagerLoginPolicy.Next(beat))
            {
                case ManagerLoginAction.SignOut:
                    OnContext(() => _signOut(ManagerLoginPolicy.SignOutMessage(beat) ?? LostMessage));
                    return;

                case ManagerLoginAction.Reregister:
                    var start = await OnContextAsync(_reregister).WaitAsync(stop).ConfigureAwait(false);
                    switch (ManagerLoginPolicy.AfterReregister(start))
                    {
                        case ManagerReregisterAction.Adopt:
                            _loginId = start!.LoginId!;
                            _heartbeatSeconds = start.HeartbeatSeconds;
                            break;
                        case ManagerReregisterAction.StopQuietly:
                            return;
                        case ManagerReregisterAction.SignOut:
                            OnContext(() => _signOut(LostMessage));
                            return;
                    }
                    // RetryLater: the next beat finds the login still gone and tries again.
                    break;
            }
        }
    }

    private void OnContext(Action action)
    {
        if (_context is null) action();
        else _context.Post(_ => action(), null);
    }

    private Task<T> OnContextAsync<T>(Func<Task<T>> work)
    {
        if (_context is null) return work();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _context.Post(async _ =>
        {
            try { done.SetResult(await work()); }
            catch (Exception exception) { done.SetException(exception); }
        }, null);
        return done.Task;
    }
}
