using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace NorroFen.Transport;

/// <summary>
/// probe 교환·핸드셰이크·전송이 함께 쓰는 UDP 소켓 도우미(ARCHITECTURE.md §3.4). 바인드는
/// 임시 포트 하나이며, 도달 후보는 이 소켓의 포트로 구성한다.
/// </summary>
public static class UdpSockets
{
    // SIO_UDP_CONNRESET: -1744830452 (0x9800000C가 부호로 표현된 값). 0으로 꺼서 보낸
    // 데이터그램이 ICMP 포트-도달 불가로 돌아와도 다음 수신이 실패하지 않게 한다 —
    // 이미 사라진 상대를 겨냥한 probe 하나가 소켓 수신을 끊지 않게.
    private const int SioUdpConnReset = -1744830452;

    /// <summary>
    /// <paramref name="bind"/> 생략 시 IPv4 모든 주소의 임시 포트에 바인드한다.
    /// </summary>
    public static UdpClient Create(IPAddress? bind = null)
    {
        // Port 0 lets the OS choose an ephemeral port; LocalPort reads it back after the bind.
        var client = new UdpClient(new IPEndPoint(bind ?? IPAddress.Any, 0));

        if (OperatingSystem.IsWindows())
        {
            try
            {
                // Four zero bytes are the off value for the option, given as the input buffer.
                client.Client.IOControl(SioUdpConnReset, [0, 0, 0, 0], null);
            }
            catch (Exception)
            {
                // 지원하지 않는 환경에서는 수신·송신 오류를 삼키는 쪽으로 계속한다.
            }
        }

        return client;
    }

    /// <summary>로컬 바인드가 임시 포트로 확정된 뒤의 포트 — 등록·관찰 후보의 기준이다.</summary>
    public static int LocalPort(UdpClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        return ((IPEndPoint)client.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// "IP:포트" 문자열을 endpoint로 바꾼다 — 호스트 이름은 받아들이지 않는다: 후보 문자열로
    /// DNS 조회가 일어나지 않게(ARCHITECTURE.md §5.3). 실패하면 <paramref name="endPoint"/>는 null이다.
    /// </summary>
    public static bool TryParseEndpoint(string? text, out IPEndPoint endPoint)
    {
        endPoint = null!;
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // LastIndexOf splits at the final colon so the port is separated from the address; a
        // bracketed IPv6 form still has to pass IPAddress.TryParse.
        var separator = text.LastIndexOf(':');
        if (separator <= 0
            || !IPAddress.TryParse(text.AsSpan(0, separator), out var address)
            || !int.TryParse(text.AsSpan(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            || port is < 1 or > 65535)
        {
            return false;
        }

        endPoint = new IPEndPoint(address, port);
        return true;
    }
}
