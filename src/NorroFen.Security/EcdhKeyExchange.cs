using System;
using System.Security.Cryptography;

namespace NorroFen.Security;

/// <summary>
/// ECDH(P-256) 키교환. 공개키는 SPKI DER, 비밀키는 PKCS#8 DER로 내보내고,
/// 공유 비밀은 HKDF(SHA-256)로 32바이트 세션키로 파생한다.
/// </summary>
public sealed class EcdhKeyExchange : IKeyExchange
{
    private static readonly ECCurve Curve = ECCurve.NamedCurves.nistP256;

    public (byte[] PublicKey, byte[] PrivateKey) GenerateKeyPair()
    {
        using var ecdh = ECDiffieHellman.Create(Curve);
        byte[] publicKey = ecdh.ExportSubjectPublicKeyInfo();
        // 비밀키는 PKCS#8 DER(암호화하지 않음)
        byte[] privateKey = ecdh.ExportPkcs8PrivateKey();
        return (publicKey, privateKey);
    }

    public byte[] DeriveSessionKey(ReadOnlySpan<byte> privateKey, ReadOnlySpan<byte> peerPublicKey,
        ReadOnlySpan<byte> salt, ReadOnlySpan<byte> info)
    {
        // No curve is given here; importing the PKCS#8 key sets it. The same applies to the peer
        // key's SPKI import.
        using var local = ECDiffieHellman.Create();
        local.ImportPkcs8PrivateKey(privateKey, out _);

        using var remote = ECDiffieHellman.Create();
        remote.ImportSubjectPublicKeyInfo(peerPublicKey, out _);

        // The raw agreement is not uniformly random, so it goes through HKDF rather than being
        // used directly as a key.
        byte[] raw = local.DeriveRawSecretAgreement(remote.PublicKey);
        try
        {
            // 공유 비밀 raw → HKDF(SHA-256) → 32바이트 세션키
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, raw, 32, salt.ToArray(), info.ToArray());
        }
        finally
        {
            // The raw shared secret is wiped even if HKDF throws.
            CryptographicOperations.ZeroMemory(raw);
        }
    }
}
