using System.Net.Sockets;

namespace NorroFen.Transport;

/// <summary>#14: UDP 체커(절대 원칙 2) — 소켓이 밖으로 보일 때의 주소(서버가 본 reflexive candidate). null=실패.</summary>
public interface IReflexiveProbe
{
    /// <summary>
    /// The probe runs on the given socket, because the outside address belongs to that socket
    /// alone.
    /// </summary>
    Task<string?> ProbeAsync(UdpClient client, TimeSpan timeout, CancellationToken ct);
}
