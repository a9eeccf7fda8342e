using System.Security.Cryptography;
using System.Text;

namespace Core.Utils;

/// <summary>
/// Opens the code the entitlement API returns: Base64 of AES-256-CBC (PKCS7) under the entitlement
/// key and IV, whose plain text reads "serial:password".
/// </summary>
public static class EntitlementCipher
{
    /// <summary>
    /// Null for an empty or undecryptable code; never throws, because its caller doesn't catch.
    /// </summary>
    public static string? Decrypt(string code)
    {
        if (string.IsNullOrEmpty(code)) return null;

        byte[] key = SecurityUtils.GetEntitlementKey();
        byte[] iv = SecurityUtils.GetEntitlementIV();
        try
        {
            using var aes = Aes.Create();
            aes.Key = key;
            byte[] plain = aes.DecryptCbc(Convert.FromBase64String(code), iv, PaddingMode.PKCS7);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null;
        }
        finally
        {
            Array.Clear(key);
            Array.Clear(iv);
        }
    }
}
