using System;

namespace NorroFen.Security;

/// <summary>
/// AEAD 암호기 인터페이스 — 출력 형식: [nonce][ciphertext][tag].
/// </summary>
public interface IAeadCipher
{
    int KeySizeBytes { get; }
    int NonceSizeBytes { get; }
    int TagSizeBytes { get; }

    /// <summary>평문을 [nonce][암호문][태그]로 암호화한다.</summary>
    byte[] Encrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData = default);

    /// <summary>[nonce][암호문][태그]를 복호화한다. AE 검증 실패 시 예외.</summary>
    byte[] Decrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonceCiphertextTag, ReadOnlySpan<byte> associatedData = default);
}
