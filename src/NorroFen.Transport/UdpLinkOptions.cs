namespace NorroFen.Transport;

/// <summary>UDP 수렴 링크 타이밍 (PROTOCOL.md §9.1 표).</summary>
public sealed record UdpLinkOptions(TimeSpan HandshakeResendInterval, TimeSpan HeartbeatInterval,
    TimeSpan IdleTimeout, TimeSpan ConfirmGrace)
{
    public static UdpLinkOptions Default { get; } = new(
        TimeSpan.FromMilliseconds(100), // 핸드셰이크 재전송 간격
        TimeSpan.FromSeconds(2),        // 하트비트 간격
        TimeSpan.FromSeconds(10),       // 수신 없음 타임아웃
        TimeSpan.FromSeconds(5));       // 확인 유예
}
