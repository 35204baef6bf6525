/*
 * Defines the JSON messages passed between the two sides of a direct connection. The offer carries
 * a base64 nonce, a base64 ticket and an endpoint list. The hello is sent on the preview channel
 * once a link is up. Parsing checks the type field before deserializing and rejects wrong-length
 * values.
 */
using System.Text.Json;
using NorroFen.Core;

namespace NorroFen.Transport;

public sealed record PreviewDirectOfferMessage(
    string Type,
    string Nonce,
    string Ticket,
    IReadOnlyList<string> Endpoints);

public sealed record PreviewDirectHelloMessage(string Type);

/// <summary>직접 연결 제안과 hello 의 틀.</summary>
public static class PreviewDirectSignal
{
    public const string OfferType = "preview-direct-offer";

    public const string HelloType = "preview-direct-hello";

    /// <summary>
    /// Eight bytes travel raw on the wire and become a 16-character hex key on the accepting side.
    /// </summary>
    public const int TicketLength = 8;

    /// <summary>
    /// 32 bytes, which base64 encodes as 44 characters in the offer.
    /// </summary>
    public const int NonceLength = 32;

    /// <summary>제안이 든 후보 묶음의 상한.</summary>
    public const int MaxEndpoints = 8;

    /// <summary>직렬화.</summary>
    public static byte[] SerializeOffer(byte[] nonce, byte[] ticket, IReadOnlyList<string> endpoints)
    {
        ArgumentNullException.ThrowIfNull(nonce);
        ArgumentNullException.ThrowIfNull(ticket);
        ArgumentNullException.ThrowIfNull(endpoints);

        var message = new PreviewDirectOfferMessage(
            OfferType,
            Convert.ToBase64String(nonce),
            Convert.ToBase64String(ticket),
            endpoints);

        return System.Text.Encoding.UTF8.GetBytes(DirectSignal.Serialize(message));
    }

    /// <summary>파싱 — 받아들일 수 있으면 true.</summary>
    public static bool TryParseOffer(
        ReadOnlySpan<byte> payload,
        out byte[] nonce,
        out byte[] ticket,
        out IReadOnlyList<string> endpoints)
    {
        nonce = [];
        ticket = [];
        endpoints = [];

        try
        {
            var text = System.Text.Encoding.UTF8.GetString(payload);
            // Other message types are rejected here without being deserialized as offers.
            if (DirectSignal.PeekType(text) != OfferType) return false;

            var message = DirectSignal.Deserialize<PreviewDirectOfferMessage>(text);

            var parsedNonce = Convert.FromBase64String(message.Nonce);
            var parsedTicket = Convert.FromBase64String(message.Ticket);

            // A 31-byte nonce or a 9-byte ticket fails here, leaving every output empty.
            if (parsedNonce.Length != NonceLength || parsedTicket.Length != TicketLength || message.Endpoints is null)
            {
                return false;
            }

            nonce = parsedNonce;
            ticket = parsedTicket;

            var list = new List<string>();
            // Blanks are dropped before the cap, so ten entries with two blanks keep all eight
            // non-blank ones.
            list.AddRange(message.Endpoints
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Take(MaxEndpoints));

            endpoints = list;
            // No usable endpoint means false, even though nonce and ticket are already set.
            return endpoints.Count > 0;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            // Only these exception types count as rejection; others propagate.
            return false;
        }
    }

    public static byte[] HelloPayload() =>
        System.Text.Encoding.UTF8.GetBytes(
            DirectSignal.Serialize(new PreviewDirectHelloMessage(HelloType)));

    public static bool IsHello(ChannelType channel, ReadOnlySpan<byte> payload)
    {
        // The hello payload counts only on the preview channel.
        if (channel != ChannelType.Preview) return false;

        try
        {
            return DirectSignal.PeekType(System.Text.Encoding.UTF8.GetString(payload)) == HelloType;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
