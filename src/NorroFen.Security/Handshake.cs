/*
 * Exchanges public keys over caller-supplied send and receive delegates and turns the result into
 * a SecureChannel. Each side makes a fresh key pair, sends its public key, then waits for the
 * peer's key. The salt hashes both keys in a fixed byte order, plus optional binding data, so both
 * ends derive the same session key. The private key is zeroed once the session key exists.
 */
using System;
using System.Buffers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace NorroFen.Security;

/// <summary>
/// 키교환 핸드셰이크 — 공개키를 주고받고, 양측 공개키와 채널 바인딩으로 만든 salt로
/// 세션키를 파생해 <see cref="SecureChannel"/>을 만든다.
/// </summary>
public static class Handshake
{
    /// <summary>
    /// Fixed HKDF info label; both ends must use identical bytes here or their session keys will
    /// differ.
    /// </summary>
    private static readonly byte[] Info = "evdebex/landaria/session/v1"u8.ToArray();

    public static async Task<SecureChannel> PerformAsync(
        IKeyExchange keyExchange,
        IAeadCipher cipher,
        Func<byte[], CancellationToken, Task> sendRaw,
        Func<CancellationToken, Task<byte[]>> receiveRaw,
        byte[]? binding = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(keyExchange);
        ArgumentNullException.ThrowIfNull(cipher);
        ArgumentNullException.ThrowIfNull(sendRaw);
        ArgumentNullException.ThrowIfNull(receiveRaw);

        var (myPublic, myPrivate) = keyExchange.GenerateKeyPair();
        await sendRaw(myPublic, cancellationToken).ConfigureAwait(false);
        byte[]? peerPublic = await receiveRaw(cancellationToken).ConfigureAwait(false);
        if (peerPublic is null || peerPublic.Length == 0)
            throw new InvalidOperationException("피어 공개키 수신 실패.");

        // 양측 공개키를 정렬해 송수신 순서와 무관하게 같은 salt를 얻는다
        byte[] salt = ComputeSalt(myPublic, peerPublic, binding);
        byte[] sessionKey = keyExchange.DeriveSessionKey(myPrivate, peerPublic, salt, Info);
        CryptographicOperations.ZeroMemory(myPrivate);

        return new SecureChannel(sessionKey, cipher);
    }

    /// <summary>
    /// salt = SHA-256(작은 공개키 ‖큰 공개키 ‖ 채널 바인딩).
    /// </summary>
    private static byte[] ComputeSalt(byte[] a, byte[] b, byte[]? binding)
    {
        byte[] left, right;
        // Example: for keys beginning 04 1A and 04 0B, the second byte decides, so the 04 0B key
        // goes left on both ends.
        if (Compare(a, b) <= 0) { left = a; right = b; }
        else { left = b; right = a; }

        // A null binding counts as empty, so the salt then hashes only the two public keys.
        byte[] bind = binding ?? [];
        byte[] concatenated = new byte[left.Length + right.Length + bind.Length];
        left.CopyTo(concatenated, 0);
        right.CopyTo(concatenated, left.Length);
        bind.CopyTo(concatenated, left.Length + right.Length);
        return SHA256.HashData(concatenated);
    }

    private static int Compare(byte[] a, byte[] b)
    {
        int len = Math.Min(a.Length, b.Length);
        for (int i = 0; i < len; i++)
        {
            int c = a[i].CompareTo(b[i]);
            if (c != 0) return c;
        }
        // When one key is a prefix of the other, the shorter one sorts first.
        return a.Length.CompareTo(b.Length);
    }
}
