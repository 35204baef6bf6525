/*
 * Encrypts with AES-GCM under a 32-byte key, using a new random 12-byte nonce for each call, and
 * returns one buffer laid out as nonce, ciphertext, tag. Decrypt splits that same layout back into
 * its parts. The GCM tag check then makes decryption fail if any byte of the input, the key or the
 * associated data differs from what was used to encrypt.
 */
using System;
using System.Security.Cryptography;

namespace NorroFen.Security;

/// <summary>
/// AES-256-GCM AEAD 구현. 기본 <see cref="AesGcm.TagByteSizes.MaxSize"/>(16B) 태그.
/// </summary>
public sealed class AesGcmCipher : IAeadCipher
{
    public int KeySizeBytes => 32;                 // AES-256
    public int NonceSizeBytes => AesGcm.NonceByteSizes.MaxSize; // 12B
    public int TagSizeBytes => AesGcm.TagByteSizes.MaxSize;     // 16B

    public byte[] Encrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        if (key.Length != KeySizeBytes)
            throw new ArgumentException($"키는 {KeySizeBytes}바이트여야 합니다.", nameof(key));

        byte[] nonce = new byte[NonceSizeBytes];
        // Each call draws its own nonce, so the object keeps no nonce counter or other state
        // between calls.
        RandomNumberGenerator.Fill(nonce);

        // GCM adds no padding, so the ciphertext is exactly as long as the plaintext.
        byte[] ct = new byte[plaintext.Length];
        byte[] tag = new byte[TagSizeBytes];

        using var gcm = new AesGcm(key, TagSizeBytes);
        gcm.Encrypt(nonce, plaintext, ct, tag, associatedData);

        // Example: a 5-byte plaintext gives 12 + 5 + 16 = 33 output bytes.
        byte[] output = new byte[NonceSizeBytes + ct.Length + TagSizeBytes];
        nonce.CopyTo(output, 0);
        ct.CopyTo(output, NonceSizeBytes);
        tag.CopyTo(output, NonceSizeBytes + ct.Length);
        return output;
    }

    public byte[] Decrypt(ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonceCiphertextTag, ReadOnlySpan<byte> associatedData = default)
    {
        if (key.Length != KeySizeBytes)
            throw new ArgumentException($"키는 {KeySizeBytes}바이트여야 합니다.", nameof(key));

        int minLen = NonceSizeBytes + TagSizeBytes;
        if (nonceCiphertextTag.Length < minLen)
            throw new ArgumentException("입력이 너무 짧습니다(nonce+tag 미만).", nameof(nonceCiphertextTag));

        ReadOnlySpan<byte> nonce = nonceCiphertextTag[..NonceSizeBytes];
        // A 28-byte input gives ctLength 0 and an empty plaintext; a 33-byte input gives ctLength
        // 5.
        int ctLength = nonceCiphertextTag.Length - minLen;
        ReadOnlySpan<byte> ciphertext = nonceCiphertextTag.Slice(NonceSizeBytes, ctLength);
        ReadOnlySpan<byte> tag = nonceCiphertextTag.Slice(NonceSizeBytes + ctLength, TagSizeBytes);

        // Decrypt throws when the tag does not verify, so this buffer is returned only after the
        // check passes.
        byte[] plaintext = new byte[ctLength];
        using var gcm = new AesGcm(key, TagSizeBytes);
        // 실패 시 CryptographicException (AuthenticationTagMismatchException) 전파.
        gcm.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
        return plaintext;
    }
}
