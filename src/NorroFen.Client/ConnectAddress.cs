namespace NorroFen.Client;

/// <summary>Picks the address a manager uses to reach an agent.</summary>
public static class ConnectAddress
{
    // Behind the same public address the local one is used; otherwise the agent's public one.
    public static string? Choose(string? localIp, string? agentPublicIp, string? managerPublicIp)
    {
        // Without both public addresses there is nothing to compare, so the local address is
        // returned, possibly null.
        if (string.IsNullOrWhiteSpace(agentPublicIp) || string.IsNullOrWhiteSpace(managerPublicIp))
        {
            return localIp;
        }

        // The comparison ignores case and surrounding spaces; an empty local address falls back to
        // the public one.
        if (!string.Equals(agentPublicIp.Trim(), managerPublicIp.Trim(), StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(localIp))
        {
            return agentPublicIp;
        }

        return localIp;
    }
}
