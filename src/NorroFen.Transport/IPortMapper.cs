namespace NorroFen.Transport;

/// <summary>#13 UPnP-IGD/NAT-PMP·PCP 로컬 라우터에 "제 포트를 열어주십시오" 요청. 실패해도 조용(POL-017).</summary>
public interface IPortMapper
{
    /// <summary>
    /// Null means no mapping was made. The granted port and lifetime may differ from the request.
    /// </summary>
    Task<PortMapping?> MapAsync(int internalPort, string description,
        int lifetimeSeconds, TimeSpan timeout, CancellationToken ct);

    Task UnmapAsync(PortMapping mapping, CancellationToken ct);
}
