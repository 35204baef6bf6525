using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using NorroFen.Core;

namespace NorroFen.Transport;

/// <summary>
/// PUNCH_OFFER: the initiating side's single-use <see cref="Nonce"/> and its
/// candidate <see cref="Endpoints"/>.
/// </summary>
public sealed record PunchOfferMessage(string Type, string Nonce, IReadOnlyList<string> Endpoints);

/// <summary>PUNCH_ANSWER: the reply carrying the answering side's candidates.</summary>
public sealed record PunchAnswerMessage(string Type, IReadOnlyList<string> Endpoints);

/// <summary>
/// PUNCH_CLOSE: signals the peer to stop the punch attempt.
/// </summary>
public sealed record PunchCloseMessage(string Type);

/// <summary>
/// Wire format of the optional reflector that reports the observed (reflexive)
/// source endpoint of a UDP request.
/// </summary>
public static class ReflectorProtocol
{
    public const int DefaultPort = 3479;
    public const int RequestLength = 32;
    public const int TxIdLength = 8;
    private const byte Version = 1;
    private const int HeaderLength = 13;

    /// <summary>Build the fixed-size 32-byte reflector request carrying <paramref name="txid"/>.</summary>
    public static byte[] BuildRequest(ReadOnlySpan<byte> txid)
    {
        // The request is zero-filled to 32 bytes, so a short txid leaves trailing zeros and bytes
        // past the version and txid stay zero.
        var request = new byte[RequestLength];
        Magic.CopyTo(request, 0);
        request[4] = Version;
        // Only the first 8 txid bytes are sent; they sit right after the 4-byte magic and 1-byte
        // version, at offset 5.
        txid[..Math.Min(txid.Length, TxIdLength)].CopyTo(request.AsSpan(4 + 1));
        return request;
    }

    /// <summary>
    /// Parse a reflector response into its echoed transaction id and the observed
    /// source endpoint.
    /// </summary>
    public static bool TryParseResponse(ReadOnlySpan<byte> data, out byte[] txid, out IPEndPoint observed)
    {
        txid = [];
        observed = new IPEndPoint(IPAddress.None, 0);
        // A header of 13 bytes plus the family byte is the minimum before the family can be read.
        if (data.Length < HeaderLength + 1 || !data[..4].SequenceEqual(Magic) || data[4] != Version)
        {
            return false;
        }

        // The family byte maps to an address length: 4 gives 4 bytes, 6 gives 16 bytes, anything
        // else is rejected.
        var addressLength = data[HeaderLength] switch
        {
            4 => 4,
            6 => 16,
            _ => 0
        };
        // Address plus a 2-byte port must fit, e.g. IPv4 needs at least 13 + 1 + 4 + 2 = 20 bytes.
        if (addressLength == 0 || data.Length < HeaderLength + 1 + addressLength + 2)
        {
            return false;
        }

        txid = data.Slice(4 + 1, TxIdLength).ToArray();
        var address = new IPAddress(data.Slice(HeaderLength + 1, addressLength));
        var portOffset = HeaderLength + 1 + addressLength;
        // The port is big-endian: bytes 0x0D 0x97 give 3479.
        observed = new IPEndPoint(address, (data[portOffset] << 8) | data[portOffset + 1]);
        return true;
    }

    /// <summary>Host + port for the reflector: signaling host, <c>EVDEBEX_REFLECTOR_PORT</c> override, else 3479.</summary>
    public static (string Host, int Port) FromSignalingUrl(Uri signalingUrl)
    {
        ArgumentNullException.ThrowIfNull(signalingUrl);

        // An unset, non-numeric or out-of-range value, such as 0 or 70000, falls back to 3479.
        var port = int.TryParse(Environment.GetEnvironmentVariable("EVDEBEX_REFLECTOR_PORT"), out var envPort)
                   && envPort is > 0 and <= 65_535
            ? envPort
            : DefaultPort;
        return (signalingUrl.Host, port);
    }

    /// <summary>
    /// The reflector host's IPv4 address, or null when it has none: the punch sockets are bound as
    /// IPv4. A literal IP skips DNS; a host name is resolved within the caller's time budget.
    /// </summary>
    public static async Task<IPAddress?> ResolveIPv4Async(string host, CancellationToken ct)
    {
        IPAddress[] addresses = IPAddress.TryParse(host, out IPAddress? literal)
            ? [literal]
            : await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
        return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
    }

    private static readonly byte[] Magic = "OXRF"u8.ToArray();
}
