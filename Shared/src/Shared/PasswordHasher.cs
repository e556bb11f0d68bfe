/*
 * Hashes session passwords with salted PBKDF2-SHA256 into a self-describing string and checks them
 * later, and separately hashes random secrets with plain SHA-256. Verify reads the iteration count
 * and hash length from the stored string, so hashes made with other settings still verify.
 */
using System.Security.Cryptography;
using System.Text;

namespace Shared;

/// <summary>
/// Oturum parolası özetleme. PBKDF2-SHA256, format: pbkdf2-sha256$iterasyon$tuzB64$özetB64.
/// </summary>
public static class PasswordHasher
{
    private const int Iterations = 600_000;
    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const string Prefix = "pbkdf2-sha256";

    public static string Hash(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        return $"{Prefix}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    /// <summary>Kayıtlı özet yoksa da aynı süreli hesap yapar (zamanlama saldırısına karşı).</summary>
    public static bool Verify(string password, string storedHash)
    {
        // A null stored hash is replaced by a hash of a random GUID, so the full PBKDF2 cost is
        // still paid. The null check comes last in the return so that it cannot skip that work.
        string[] parts = (storedHash ?? DummyHash.Value).Split('$');
        if (parts.Length != 4 || parts[0] != Prefix || !int.TryParse(parts[1], out int iterations))
            return false;
        byte[] salt = Convert.FromBase64String(parts[2]);
        byte[] expected = Convert.FromBase64String(parts[3]);
        byte[] actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected) && storedHash != null;
    }

    /// <summary>Gizli anahtarın (secret) SHA-256 özeti, onaltılık metin olarak.</summary>
    public static string HashSecret(string secret) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    /// <summary>
    /// ToHexString yields uppercase hex, so storedHex must also be uppercase. FixedTimeEquals
    /// returns false when the lengths differ.
    /// </summary>
    public static bool VerifySecret(string secret, string storedHex) =>
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(HashSecret(secret)),
                                                Encoding.ASCII.GetBytes(storedHex));

    public static string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(HashSize));

    private static readonly Lazy<string> DummyHash = new(() => Hash(Guid.NewGuid().ToString()));
}
