using System.Security.Cryptography;

namespace NorroFen.Transport;

/// <summary>
/// UDP 홀 권한 토큰(ADR-009). 신원 검증은 TLS1.3 인증서 핑거프린트(ADR-001/010)가 맡고,
/// 이 토큰은 <b>누가 이 세션의 홀을 제시할 권한을 가졌는지</b>만 입증한다.
/// </summary>
public static class PunchToken
{
    /// <summary>토큰 길이(바이트).</summary>
    public const int Length = 16;

    /// <summary>
    /// Domain-separation label; changing it changes every token, so both peers have to use the same
    /// label.
    /// </summary>
    private static readonly byte[] Label = "evdebex/landaria/punch/v1"u8.ToArray();

    /// <summary>Token = SHA-256("evdebex/landaria/punch/v1" ‖ nonce)[0..16].</summary>
    public static byte[] Derive(byte[] nonce)
    {
        ArgumentNullException.ThrowIfNull(nonce);

        var material = new byte[Label.Length + nonce.Length];

        Label.CopyTo(material, 0);
        nonce.CopyTo(material, Label.Length);

        // The 32-byte SHA-256 digest is cut to its first 16 bytes; an empty nonce still gives a
        // token of the label alone.
        return SHA256.HashData(material).AsSpan(0, Length).ToArray();
    }

    /// <summary>상수 시간 비교(타이밍 누설 회피).</summary>
    public static bool Matches(ReadOnlySpan<byte> body, ReadOnlySpan<byte> token)
        => body.Length == token.Length && CryptographicOperations.FixedTimeEquals(body, token);
}
