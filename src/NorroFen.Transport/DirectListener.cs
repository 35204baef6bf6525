using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;

namespace NorroFen.Transport;

/// <summary>
/// 공인 IP 직접 연결의 수신 측. 들어온 TCP 연결과 펀칭으로 맺은 연결을 채널에 모아 넘긴다.
/// </summary>
public sealed class DirectListener : IDisposable
{
    private readonly TcpListener _listener;
    private readonly Channel<Stream> _accepted = Channel.CreateUnbounded<Stream>();
    private readonly CancellationTokenSource _stop = new();

    /// <param name="reuseAddress">
    /// 수신 소켓에 주소 재사용 옵션을 켤지. 기본은 끔.
    /// </param>
    public DirectListener(bool reuseAddress = false)
    {
        // Port 0 has the OS choose a free port; Port reports the one it picked.
        _listener = new TcpListener(IPAddress.Any, 0);
        if (reuseAddress)
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket,
                SocketOptionName.ReuseAddress, true);
        _listener.Start();
        // Accepting starts in the constructor, so connections arrive on the channel before the
        // first AcceptAsync call.
        _ = Task.Run(AcceptLoopAsync);
    }

    /// <summary>수신 대기 중인 로컬 포트.</summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>수신 또는 펀칭으로 맺어진 다음 연결을 기다려 반환.</summary>
    public async Task<Stream> AcceptAsync(CancellationToken ct) =>
        await _accepted.Reader.ReadAsync(ct).ConfigureAwait(false);

    /// <summary>대상들로 TCP 펀칭을 백그라운드에서 시도. 성공한 연결은 수신 채널로 넘긴다.</summary>
    public void Punch(IReadOnlyList<IPEndPoint> targets, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(targets);
        if (_stop.IsCancellationRequested || targets.Count == 0) return; // 종료됐거나 대상 없음
        _ = Task.Run(async () =>
        {
            // The puncher connects from the same local port the listener uses, so both sides try
            // to reach each other on matching endpoints.
            var stream = await TcpPuncher.ConnectAsync(
                Port, targets, timeout, TcpPuncher.DefaultAttemptTimeout, _stop.Token).ConfigureAwait(false);
            // TryWrite fails only after Dispose completes the channel; the stream is then closed
            // here because no reader will take it.
            if (stream is not null && !_accepted.Writer.TryWrite(stream))
                stream.Dispose(); // 채널이 닫혔으면 연결 폐기
        });
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // Stop cancels this wait, and disposing the listener makes it throw
                // ObjectDisposedException; both end the loop.
                var client = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
                TcpKeepAlive.Enable(client.Client);
                if (!_accepted.Writer.TryWrite(client.GetStream()))
                    client.Dispose();
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                break;
            }
            catch (SocketException)
            {
                // 개별 수신 실패는 무시하고 계속
            }
        }
    }

    /// <summary>리스너를 멈추고 아직 꺼내지 않은 연결을 폐기.</summary>
    public void Dispose()
    {
        // Cancel comes first so the accept loop and punch tasks see the stop before the listener
        // closes under them.
        _stop.Cancel();
        _listener.Stop();
        // Completing the writer makes later TryWrite calls fail, so late connections are disposed
        // by their producers and not stranded in the channel.
        _accepted.Writer.TryComplete();
        while (_accepted.Reader.TryRead(out var stream))
            stream.Dispose();
    }
}
