namespace NorroFen.Transport;

/// <summary>#21: TCP 체커 — 이 TCP 소켓(OS가 준 로컬 포트)이 밖으로 보일 때의 주소. null=실패.</summary>
public interface ITcpReflexiveProbe
{
    /// <summary>
    /// This takes a local port rather than a socket. Null means no outside address was learned.
    /// </summary>
    Task<string?> QueryAsync(int localPort, TimeSpan timeout, CancellationToken ct);
}
