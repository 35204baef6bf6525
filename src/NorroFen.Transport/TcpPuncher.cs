/*
 * Performs simultaneous TCP hole punching toward a peer's candidate endpoints. A PortReservation
 * binds an IPv4 anchor socket with SO_REUSEADDR to an OS-chosen port and holds it. ConnectAsync
 * then starts one retry loop per target, and each attempt binds a fresh socket to that same local
 * port before connecting outbound. All loops share one budget token. The first loop to return a
 * stream wins, and the budget is then cancelled to stop the rest.
 */
using System.Net;
using System.Net.Sockets;

namespace NorroFen.Transport;

/// <summary>동시 TCP 홀펀칭 — 후보 엔드포인트별 재시도 루프 (ADR-003).</summary>
public static class TcpPuncher
{
    /// <summary>루프당 한 시도의 캡(ADR-009 <c>TcpAttemptTimeout</c>).</summary>
    public static readonly TimeSpan DefaultAttemptTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// An attempt that fails at once is retried after 150 ms. One that hits the attempt cap is
    /// retried after about 1.15 s.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(150);

    public static PortReservation Reserve() => new PortReservation();

    /// <summary>
    /// 로컬 포트를 잡아 두는 앵커 소켓. SO_REUSEADDR로 바인딩해 같은 포트에서
    /// 펀칭 소켓을 다시 바인딩할 수 있게 한다.
    /// </summary>
    public sealed class PortReservation : IDisposable
    {
        private readonly Socket _anchor;

        internal PortReservation()
        {
            // family는 IPv4.
            _anchor = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // Reuse must be set before Bind, or later punching sockets binding this port would
            // fail.
            _anchor.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Port 0 makes the OS pick a free port, which the next line reads back.
            _anchor.Bind(new IPEndPoint(IPAddress.Any, 0));
            Port = ((IPEndPoint)_anchor.LocalEndPoint!).Port;
        }

        public int Port { get; }

        public void Dispose() => _anchor.Dispose();
    }

    /// <summary>
    /// <paramref name="targets"/>(피어 후보 엔드포인트) 전부에 같은 <paramref name="localPort"/>에서 동시에
    /// 연결을 시도해, 맨 처음 연결에 성공한 스트림을 돌려준다(실패/취소면 null).
    /// </summary>
    public static async Task<Stream?> ConnectAsync(
        int localPort,
        IReadOnlyList<IPEndPoint> targets,
        TimeSpan timeout,
        TimeSpan attemptTimeout,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(targets);

        // With no targets nothing is started and no budget timer is created.
        if(targets.Count == 0)
            return null;

        using CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // The timeout bounds the whole punch across every loop. The linked source also stops when
        // the caller's token is cancelled.
        budget.CancelAfter(timeout);

        var loops = targets.Select(t => LoopAsync(localPort, t, attemptTimeout, budget.Token)).ToList();

        try
        {
            while(loops.Count > 0)
            {
                // A loop that finished with null only drops out of the race; waiting continues on
                // the remaining loops.
                Task<Stream?> completed = await Task.WhenAny(loops).ConfigureAwait(false);

                // Removing the finished task keeps WhenAny from returning it again. It also leaves
                // only unobserved loops for the cleanup below.
                loops.Remove(completed);

                Stream? stream = await completed.ConfigureAwait(false);

                if(stream != null)
                    return stream;
            }

            return null;
        }
        finally
        {
            // 승패가 난 순간 예산을 끊어 나머지 루프를 깨우고, 뒤늦게 연결된 스트림은 버린다.
            await budget.CancelAsync().ConfigureAwait(false);

            foreach(Task<Stream?> loop in loops)
            {
                // A loser that connected after the winner would leak its stream, so it is
                // disposed. Faulted and cancelled tasks are skipped because reading Result on them
                // would throw.
                _ = loop.ContinueWith(x => x.Result?.Dispose(),
                    CancellationToken.None, TaskContinuationOptions.NotOnFaulted |
                        TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
        }
    }

    private static async Task<Stream?> LoopAsync(
        int localPort,
        IPEndPoint target,
        TimeSpan attemptTimeout,
        CancellationToken ct)
    {
        // The token is checked before every attempt, so the loop ends once the budget is
        // cancelled.
        while(!ct.IsCancellationRequested)
        {
            Stream? stream = await AttemptAsync(localPort, target, attemptTimeout, ct).ConfigureAwait(false);

            if(stream != null)
                return stream;

            try
            {
                // A cancel during the pause ends the loop with null rather than an exception.
                await Task.Delay(RetryDelay, ct).ConfigureAwait(false);
            }
            catch(OperationCanceledException)
            {
                break;
            }
        }

        return null;
    }

    private static async Task<Stream?> AttemptAsync(
        int localPort,
        IPEndPoint target,
        TimeSpan attemptTimeout,
        CancellationToken ct)
    {
        // A failed bind gives null here, and the loop then retries after the delay.
        Socket? socket = NewBoundSocket(localPort, target.AddressFamily);

        if(socket == null)
            return null;

        try
        {
            using CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);

            // The linked per-attempt cap also aborts the connect when the overall budget is
            // cancelled.
            attempt.CancelAfter(attemptTimeout);

            await socket.ConnectAsync(target, attempt.Token).ConfigureAwait(false);
            TcpKeepAlive.Enable(socket);

            // On success the socket is not disposed here; the stream owns it and closes it.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch(Exception)
        {
            // Timeouts, refusals and cancellations all become null, so the caller loop simply
            // retries.
            socket.Dispose();
            return null;
        }
    }

    /// <summary>
    /// <paramref name="localPort"/>에 SO_REUSEADDR로 바인딩한 TCP 소켓. 바인딩에 실패하면 null.
    /// </summary>
    internal static Socket? NewBoundSocket(int localPort, AddressFamily family)
    {
        var socket = new Socket(family, SocketType.Stream, ProtocolType.Tcp);

        try
        {
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // The wildcard address follows the target's family, for example IPv6Any for an IPv6
            // target, on the same port number.
            socket.Bind(new IPEndPoint(family == AddressFamily.InterNetworkV6
                ? IPAddress.IPv6Any
                : IPAddress.Any, localPort));

            return socket;
        }
        catch(SocketException)
        {
            // 포트 선점·family 불일치 등 — 판단은 호출 측이 한다.
            socket.Dispose();
            return null;
        }
    }
}
