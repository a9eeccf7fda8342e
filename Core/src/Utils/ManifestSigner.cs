/*
 * Signs and verifies a value's compact JSON serialisation with RSA-PSS over SHA-256, so signer and
 * verifier must get byte-identical JSON from Canonicalize.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Core.Utils;

public static class ManifestSigner
{
    private static readonly JsonSerializerOptions CanonicalOptions = new()
    {
        WriteIndented = false
    };

    public static string Canonicalize<T>(T manifest)
        => JsonSerializer.Serialize(manifest, CanonicalOptions);

    /// <summary>
    /// Exceptions from a bad PEM or unsuitable key propagate to the caller.
    /// </summary>
    public static byte[] SignCanonical(string canonicalJson, string privateKeyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);
        return rsa.SignData(
            Encoding.UTF8.GetBytes(canonicalJson),
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pss);
    }

    /// <summary>
    /// Returns false for any exception, such as unreadable PEM, as well as for a mismatched
    /// signature.
    /// </summary>
    public static bool VerifyCanonical(string canonicalJson, byte[] signature, string publicKeyPem)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);
            return rsa.VerifyData(
                Encoding.UTF8.GetBytes(canonicalJson),
                signature,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pss);
        }
        catch
        {
            return false;
        }
    }
}
