/*
 * Tests the handshake and framed encryption layer: two handshakes run at the same time over
 * in-memory channels to give a pair of SecureChannel ends. It checks that frames cross both ways,
 * that replayed or older stream frames are refused, that different binding values on the two sides
 * break decryption, and that datagrams may arrive out of order but each only once. It also
 * resolves the registered key exchange, cipher and password hasher from dependency injection.
 */
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using NorroFen.Core;
using NorroFen.Security;

namespace NorroFen.Tests;

public class SecurityTests
{
    /// <summary>
    /// The two channels are wired crosswise, so each side reads what the other writes; both
    /// handshakes are started before either is awaited because each needs the other's messages.
    /// </summary>
    private static async Task<(SecureChannel A, SecureChannel B)> PairAsync(byte[] bindingA, byte[] bindingB)
    {
        var aToB = Channel.CreateUnbounded<byte[]>();
        var bToA = Channel.CreateUnbounded<byte[]>();
        var kx = new EcdhKeyExchange();
        var cipher = new AesGcmCipher();
        var a = Handshake.PerformAsync(kx, cipher, (m, c) => aToB.Writer.WriteAsync(m, c).AsTask(), c => bToA.Reader.ReadAsync(c).AsTask(), bindingA);
        var b = Handshake.PerformAsync(kx, cipher, (m, c) => bToA.Writer.WriteAsync(m, c).AsTask(), c => aToB.Reader.ReadAsync(c).AsTask(), bindingB);
        return (await a, await b);
    }

    [Fact]
    public async Task HandshakeThenFramesBothWaysAndRefusals()
    {
        // Both sides pass the same binding bytes.
        var (a, b) = await PairAsync([1, 2], [1, 2]);
        var first = a.Protect(ChannelType.Input, [7, 8, 9]);
        var second = a.Protect(ChannelType.Screen, [10]);
        var (type, payload) = b.Unprotect(first);
        Assert.Equal((ChannelType.Input, "7,8,9"), (type, string.Join(",", payload)));
        Assert.Equal(ChannelType.Control, a.Unprotect(b.Protect(ChannelType.Control, [1])).Type);

        Assert.Throws<InvalidOperationException>(() => b.Unprotect(first));   // replay
        // This frame is newer than `first`, so it is accepted even though `second` was never read.
        var third = a.Protect(ChannelType.Screen, [11]);
        Assert.Equal(ChannelType.Screen, b.Unprotect(third).Type);
        Assert.Throws<InvalidOperationException>(() => b.Unprotect(second));  // reordered, older

        // With different bindings the handshakes still complete, but the two ends cannot read each
        // other's frames.
        var (x, y) = await PairAsync([1, 2], [3, 4]);
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => y.Unprotect(x.Protect(ChannelType.Input, [1])));
    }

    [Fact]
    public async Task DatagramsOutOfOrderOnceEachReplayRefused()
    {
        var (a, b) = await PairAsync([], []);
        var d0 = a.Protect(ChannelType.Video, [0]);
        var d1 = a.Protect(ChannelType.Video, [1]);
        // The later datagram is accepted ahead of the earlier one.
        Assert.True(b.TryUnprotectDatagram(d1, out var type, out var payload));
        Assert.Equal((ChannelType.Video, (byte)1), (type, payload[0]));
        Assert.True(b.TryUnprotectDatagram(d0, out _, out payload));
        Assert.Equal(0, payload[0]);
        // The same datagram a second time is refused by returning false.
        Assert.False(b.TryUnprotectDatagram(d1, out _, out _));
        var forged = a.Protect(ChannelType.Video, [2]);
        // Flipping one bit of the last byte makes authentication fail, reported as false, not as
        // an exception.
        forged[^1] ^= 1;
        Assert.False(b.TryUnprotectDatagram(forged, out _, out _));
    }

    [Fact]
    public void ServicesAsRegistered()
    {
        using var provider = new ServiceCollection().AddEvdebexSecurity().BuildServiceProvider();
        var kx = provider.GetRequiredService<IKeyExchange>();
        var cipher = provider.GetRequiredService<IAeadCipher>();
        var (pubA, privA) = kx.GenerateKeyPair();
        var (pubB, privB) = kx.GenerateKeyPair();
        // Each side combines its own private key with the other's public key and the same two
        // extra inputs, and both must reach the same key.
        var key = kx.DeriveSessionKey(privA, pubB, [1], [2]);
        Assert.Equal(key, kx.DeriveSessionKey(privB, pubA, [1], [2]));
        Assert.Equal(new byte[] { 5 }, cipher.Decrypt(key, cipher.Encrypt(key, [5])));

        var hasher = provider.GetRequiredService<IPasswordHasher>();
        var hash = hasher.Hash("secret");
        Assert.True(hasher.Verify("secret", hash));
        Assert.False(hasher.Verify("other", hash));
    }
}
