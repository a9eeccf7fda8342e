/*
 * Hashes and checks passwords locally. HashHex salts with 16 random bytes and PBKDF2. Verify reads
 * the salt back from the stored string, or uses plain SHA-256 when there is no colon, and compares
 * the uppercase hex results.
 */
using System.Security.Cryptography;
using System.Text;

namespace Core.Utils;

/// <summary>
/// Local password hash verification (offline-capable). A hash reads "&lt;salt&gt;:&lt;PBKDF2-SHA256&gt;"
/// in hex; a bare unsalted SHA-256 hex, as earlier versions stored, still verifies.
/// </summary>
public static class PasswordHashGate
{
    private const int Iterations = 600_000;

    /// <summary>
    /// Output is 32 hex salt characters, a colon and 64 hex hash characters, 97 in all.
    /// </summary>
    public static string HashHex(string password) => HashHex(password, RandomNumberGenerator.GetBytes(16));

    private static string HashHex(string password, byte[]? salt)
    {
        var data = Encoding.UTF8.GetBytes(password ?? string.Empty);
        var bytes = salt is null ? SHA256.HashData(data) : Rfc2898DeriveBytes.Pbkdf2(data, salt, Iterations, HashAlgorithmName.SHA256, 32);
        var sb = new StringBuilder(bytes.Length * 2);
        if (salt is not null) sb.Append(Convert.ToHexString(salt)).Append(':');
        foreach (var b in bytes)
            sb.Append(b.ToString("X2"));
        return sb.ToString();
    }

    public static bool Verify(string password, string expectedHashHex)
    {
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(expectedHashHex))
            return false;
        int colon = expectedHashHex.IndexOf(':');
        // Non-hex text before the colon makes FromHexString throw FormatException, which is not
        // caught here.
        var actual = HashHex(password, colon < 0 ? null : Convert.FromHexString(expectedHashHex[..colon]));
        return ConstantTimeEquals(actual, expectedHashHex);
    }

    private static bool ConstantTimeEquals(string a, string b)
    {
        // A length mismatch alone leaves diff non-zero, and the loop visits every shared position
        // rather than stopping at the first difference.
        var diff = (uint)(a.Length ^ b.Length);
        for (var i = 0; i < a.Length && i < b.Length; i++)
            diff |= a[i] ^ (uint)b[i];
        return diff == 0;
    }
}
