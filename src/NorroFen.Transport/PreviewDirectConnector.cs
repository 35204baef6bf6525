/*
 * Dials a peer from an offer. It connects to one of the candidate endpoints, sends the raw ticket
 * bytes, then establishes a link keyed by the nonce. Any failure, timeout or cancellation returns
 * null instead of throwing. The acceptor holds the link back until SendHelloAsync delivers a hello
 * on it.
 */
using NorroFen.Security;

namespace NorroFen.Transport;

public static class PreviewDirectConnector
{
    public static async Task<DirectSessionLink?> ConnectAsync(
        byte[] nonce,
        byte[] ticket,
        IReadOnlyList<string> endpoints,
        IKeyExchange keyExchange,
        IAeadCipher cipher,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(nonce);
        ArgumentNullException.ThrowIfNull(ticket);
        ArgumentNullException.ThrowIfNull(endpoints);
        ArgumentNullException.ThrowIfNull(keyExchange);
        ArgumentNullException.ThrowIfNull(cipher);

        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One budget caps the connection, the ticket write and the handshake together.
        budget.CancelAfter(timeout);

        Stream? stream = null;
        try
        {
            stream = await DirectConnector
                .ConnectAsync(endpoints, timeout, budget.Token)
                .ConfigureAwait(false);

            if (stream is null) return null;

            // The ticket goes first and unframed, matching the acceptor's fixed-length read.
            await stream.WriteAsync(ticket, budget.Token).ConfigureAwait(false);
            await stream.FlushAsync(budget.Token).ConfigureAwait(false);

            var link = await DirectSessionLink
                .EstablishAsync(stream, keyExchange, cipher, nonce, budget.Token)
                .ConfigureAwait(false);

            // Clearing the local hands the stream to the link so finally does not dispose it.
            stream = null;
            return link;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            stream?.Dispose();
        }
    }

    public static Task SendHelloAsync(IDirectLink link, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(link);
        return link.SendAsync(
            NorroFen.Core.ChannelType.Preview,
            PreviewDirectSignal.HelloPayload(),
            cancellationToken);
    }
}
