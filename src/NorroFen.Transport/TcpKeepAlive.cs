using System.Net.Sockets;

namespace NorroFen.Transport;

/// <summary>직접 TCP 연결의 keep-alive — 조용히 끊긴 상대를 OS가 알아채게 한다.</summary>
public static class TcpKeepAlive
{
    /// <summary>유휴 후 첫 probe 까지의 초.</summary>
    private const int IdleSeconds = 10;

    /// <summary>probe 사이의 초.</summary>
    private const int IntervalSeconds = 3;

    /// <summary>응답 없는 probe 가 이만큼 쌓이면 연결을 끊는다.</summary>
    private const int RetryCount = 3;

    public static void Enable(Socket socket)
    {
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, IdleSeconds);
        socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, IntervalSeconds);
        socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, RetryCount);
    }
}
