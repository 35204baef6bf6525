using System.Text;
using System.Text.Json;
using NorroFen.Core;

namespace NorroFen.Transport;

/// <summary>Client → peer direct-path candidates (tag 9, control channel).</summary>
public sealed record DirectCandidatesMessage(string Type, string Nonce, IReadOnlyList<string> Endpoints);

/// <summary>Peer → client: both sides punched, start using the direct route (tag 9, control channel).</summary>
public sealed record DirectSwitchMessage(string Type);

/// <summary>
/// Opt-in direct data path — JSON control payloads multiplexed on the existing signaling WebSocket,
/// distinguished by type.
/// </summary>
public static class DirectSignal
{
    /// <summary>
    /// Case-insensitive binding lets payloads carrying either "Type" or "type" deserialize into the
    /// records.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Serializes with default options, so property names keep their PascalCase spelling, such as
    /// "Type".
    /// </summary>
    public static string Serialize<T>(T msg) => JsonSerializer.Serialize(msg);

    /// <summary>The <c>type</c> of a control payload, or null when it is not one of ours.</summary>
    public static string? PeekType(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Both spellings are tried because JsonDocument property lookup is case-sensitive. A
            // non-string "Type" makes GetString throw InvalidOperationException, which yields
            // null.
            return doc.RootElement.TryGetProperty("Type", out var t) || doc.RootElement.TryGetProperty("type", out t)
                ? t.GetString() : null;
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Opts);

    /// <summary>
    /// True only for an exact <c>direct-switch</c> control frame. Callers gate transport state on this —
    /// never on channel id alone — because unrelated tag-9 JSON can still arrive.
    /// </summary>
    public static bool IsSwitchFrame(ChannelType channel, ReadOnlySpan<byte> payload)
    {
        // Direct-path frames travel under the DirectSignal channel type, so any other channel is
        // rejected before decoding.
        if (channel != ChannelType.DirectSignal) return false;
        string json;
        try { json = Encoding.UTF8.GetString(payload); }
        catch (Exception) { return false; }
        // The match is exact and case-sensitive, so "Direct-Switch" or a missing type never counts
        // as a switch.
        return PeekType(json) == "direct-switch";
    }
}
