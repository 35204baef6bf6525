/*
 * Hashes passwords with PBKDF2-SHA256 and a random 16-byte salt. It stores the algorithm,
 * iteration count, salt and hash in one dollar-separated string. Verify reads the count and salt
 * back from that string, so hashes stored with other iteration counts still verify.
 */
using System;
using System.Security.Cryptography;

namespace NorroFen.Security;

/// <summary>
/// 비밀번호 해시 = PBKDF2(SHA-256), 600,000회, 솔트 16B.
/// 형식: pbkdf2$sha256$반복횟수$솔트(Base64)$해시(Base64).
/// </summary>
public sealed class Pbkdf2PasswordHasher : IPasswordHasher
{
    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const int Iterations = 600_000;

    public string Hash(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        return $"pbkdf2$sha256${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public bool Verify(string password, string encodedHash)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(encodedHash);

        string[] parts = encodedHash.Split('$');
        // A malformed string returns false instead of throwing; only null arguments throw.
        if (parts.Length != 5 || parts[0] != "pbkdf2" || parts[1] != "sha256") return false;
        if (!int.TryParse(parts[2], out int iterations) || iterations < 1) return false;

        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(parts[3]);
            expected = Convert.FromBase64String(parts[4]);
        }
        catch (FormatException)
        {
            return false;
        }

        // The derived length follows the stored hash length. FixedTimeEquals takes the same time
        // no matter which byte differs.
        byte[] actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
