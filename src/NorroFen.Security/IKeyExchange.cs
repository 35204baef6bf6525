using System;

namespace NorroFen.Security;

/// <summary>
/// 키교환 인터페이스 — 서로의 공개키로 세션키를 파생한다.
/// </summary>
public interface IKeyExchange
{
    /// <summary>키쌍을 만든다. 공개키/비밀키를 돌려준다.</summary>
    (byte[] PublicKey, byte[] PrivateKey) GenerateKeyPair();

    /// <summary>
    /// 내 비밀키 + 피어 공개키 + salt + info → 대칭 세션키.
    /// </summary>
    byte[] DeriveSessionKey(
        ReadOnlySpan<byte> privateKey,
        ReadOnlySpan<byte> peerPublicKey,
        ReadOnlySpan<byte> salt,
        ReadOnlySpan<byte> info);
}
