namespace NorroFen.Transport;

/// <summary>#21: 내가 실제로 보유한 IPv4(loopback·link-local 제외). 상대에게 말할 수 있는 주소의 출처.</summary>
public interface ILocalAddressSource
{
    /// <summary>
    /// Addresses come back as strings. The list can be empty when no qualifying IPv4 address
    /// exists.
    /// </summary>
    IReadOnlyList<string> Ipv4Addresses();
}
