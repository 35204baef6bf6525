using System.Diagnostics;
using NorroFen.Security;

namespace NorroFen.Transport;

public sealed partial class AgentLink
{
    /// <summary>
    /// 스트림 하나의 수명: 받은편지함 위에서 핸드셰이크를 하고 열림을 알린 뒤, 들어오는 프레임을
    /// 복호화해 <see cref="FrameReceived"/>로 넘긴다. 스트림이 닫히면(받은편지함 완료) 끝난다.
    /// </summary>
    private async Task RunStreamAsync(LinkStream stream, bool isSupport, CancellationToken cancellationToken)
    {
        try
        {
            var secure = await Handshake.PerformAsync(
                _keyExchange, _cipher,
                (data, c) => SendFramedAsync(stream.Id, data, c),
                async c => await stream.Inbox.Reader.ReadAsync(c).ConfigureAwait(false),
                cancellationToken: cancellationToken).ConfigureAwait(false);

            lock (stream)
            {
                // A stream closed during the handshake stays unopened, so it raises nothing.
                if (stream.IsClosed)
                    return;
                stream.Secure = secure;
                stream.IsOpened = true;
                var kind = stream.Kind;
                Emit(() => StreamOpened?.Invoke(this, new StreamOpenedEventArgs(stream.Id, kind, isSupport)));
            }

            await foreach (var frame in stream.Inbox.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                var (channel, payload) = secure.Unprotect(frame);
                Emit(() =>
                {
                    var started = Stopwatch.GetTimestamp();
                    FrameReceived?.Invoke(this, new StreamFrameEventArgs(stream.Id, channel, payload));
                    Stats.RecordHandler(Stopwatch.GetElapsedTime(started).TotalMilliseconds, channel);
                });
            }
        }
        catch (Exception)
        {
            // A failed handshake, a frame that fails to decrypt or the link ending stops this
            // stream only; the other streams and the link go on.
        }
    }
}
