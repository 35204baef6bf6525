using System.Net;

namespace NorroFen.Transport;

/// <summary>
/// 공인 IP 직접 연결의 후보(endpoint) 구성. 로컬 주소 수집 + 결합.
/// endpoint 형식 = "ip:port".
/// </summary>
public static class DirectEndpoints
{
    /// <summary>
    /// 수신 포트(<see cref="DirectListener.Port"/>)와 로컬 IPv4 주소로 endpoint 를 만든다.
    /// 루프백(127.x)과 링크로컬(169.254.x)은 제외하고 사설 대역을 앞에 둔다.
    /// </summary>
    public static IReadOnlyList<string> GatherLocal(int port, ILocalAddressSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Strings that fail IP parsing are dropped before the prefix filters run.
        return source.Ipv4Addresses()
            .Where(ip => IPAddress.TryParse(ip, out _))
            .Where(ip => !ip.StartsWith("127.", StringComparison.Ordinal)
                      && !ip.StartsWith("169.254.", StringComparison.Ordinal))
            .OrderByDescending(IsPrivate)
            .Select(ip => $"{ip}:{port}")
            .ToArray();
    }

    /// <summary>로컬 + 공개 endpoint 를 합쳐 중복 제거. 로컬 먼저, 공개는 뒤에.</summary>
    public static IReadOnlyList<string> Combine(
        IReadOnlyList<string> local, IReadOnlyList<string> publicEndpoints)
    {
        // Local endpoints are not deduplicated among themselves; only public entries that repeat a
        // local entry or an earlier public entry are skipped.
        var seen = new HashSet<string>(local, StringComparer.OrdinalIgnoreCase);
        var combined = new List<string>(local);
        foreach (var ep in publicEndpoints)
            if (seen.Add(ep)) combined.Add(ep);
        return combined;
    }

    /// <summary>사설 대역(10.x, 192.168, 172.16~31) 여부.</summary>
    private static bool IsPrivate(string ip)
    {
        if (ip.StartsWith("10.", StringComparison.Ordinal)) return true;
        if (ip.StartsWith("192.168.", StringComparison.Ordinal)) return true;
        // 172.16.0.0/12 = 172.16 ~ 172.31
        if (ip.StartsWith("172.", StringComparison.Ordinal))
        {
            // Text starting with "172." always yields a second part, so parts[1] exists; a
            // non-numeric part simply fails TryParse.
            var parts = ip.Split('.');
            if (int.TryParse(parts[1], out int second)
                && second >= 16 && second <= 31)
                return true;
        }
        return false;
    }
}
