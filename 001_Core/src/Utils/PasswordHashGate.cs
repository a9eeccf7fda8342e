using System.Security.Cryptography;
using System.Text;

namespace Core.Utils;

/// <summary>
/// Local password hash verification (offline-capable).
/// </summary>
public static class PasswordHashGate
{
    public static string HashHex(string password)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(password ?? string.Empty));
        var sb = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes)
            sb.Append(b.ToString("X2"));
        return sb.ToString();
    }

    public static bool Verify(string password, string expectedHashHex)
    {
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(expectedHashHex))
            return false;
        var actual = HashHex(password);
        return ConstantTimeEquals(actual, expectedHashHex);
    }

    private static bool ConstantTimeEquals(string a, string b)
    {
        var diff = (uint)(a.Length ^ b.Length);
        for (var i = 0; i < a.Length && i < b.Length; i++)
            diff |= a[i] ^ (uint)b[i];
        return diff == 0;
    }
}
