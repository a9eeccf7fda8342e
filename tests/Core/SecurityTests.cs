/*
 * Covers the security helpers: protected secret files and byte wrapping, RSA manifest signing,
 * password hashing and policy, production key parsing, secure log decryption, and entitlement code
 * processing. Code and Response build store answers in the form the entitlement service expects,
 * and the online tests reuse them.
 */
using System.Security.Cryptography;
using System.Text;
using Core.Services;
using Core.Utils;

namespace Tests.Core;

public class SecurityTests
{
    [Fact]
    public void ProtectedSecretsAndBytesRoundTrip()
    {
        using var dir = new TempDir();
        string path = Path.Combine(dir.Path, "secrets.bin");

        SecurityUtils.CreateProtectedSecret("ck_bench", "cs_bench_secret", path);
        Assert.Equal(("ck_bench", "cs_bench_secret"), SecurityUtils.LoadSecrets(path));
        // The first 100 bytes of the secret file are not enough to decrypt, so loading them
        // throws.
        Assert.Throws<CryptographicException>(() => SecurityUtils.LoadSecretsFromBytes(File.ReadAllBytes(path)[..100]));

        byte[] plain = Encoding.UTF8.GetBytes("calibration notes");
        byte[] wrapped = SecurityUtils.ProtectBytes(plain);
        // Past its first 16 bytes, the wrapped output must differ from the plaintext, so the text
        // is not stored as is.
        Assert.NotEqual(plain, wrapped[16..]);
        Assert.Equal(plain, SecurityUtils.UnprotectBytes(wrapped));
    }

    [Fact]
    public void SignedManifestVerifiesOnlyUnchangedAndUnderItsOwnKey()
    {
        using var key = RSA.Create(2048);
        using var otherKey = RSA.Create(2048);
        string canonical = ManifestSigner.Canonicalize(new { appVersion = "1.2.0", productName = "Bench" });

        byte[] signature = ManifestSigner.SignCanonical(canonical, key.ExportPkcs8PrivateKeyPem());

        // A signature verifies only for the exact canonical text and only under the public half of
        // the signing key.
        Assert.True(ManifestSigner.VerifyCanonical(canonical, signature, key.ExportSubjectPublicKeyInfoPem()));
        Assert.False(ManifestSigner.VerifyCanonical(canonical.Replace("1.2.0", "1.2.1"), signature, key.ExportSubjectPublicKeyInfoPem()));
        Assert.False(ManifestSigner.VerifyCanonical(canonical, signature, otherKey.ExportSubjectPublicKeyInfoPem()));
    }

    [Fact]
    public void PasswordGateAcceptsOnlyTheRightPassword()
    {
        string hash = PasswordHashGate.HashHex("Bench2026");

        Assert.True(PasswordHashGate.Verify("Bench2026", hash));
        Assert.False(PasswordHashGate.Verify("Bench2027", hash));
        Assert.False(PasswordHashGate.Verify("", hash));
        Assert.False(PasswordHashGate.Verify("Bench2026", ""));

        // Salted: the same password hashes differently each time; an unsalted SHA-256 hex stored
        // by earlier versions still verifies.
        Assert.NotEqual(hash, PasswordHashGate.HashHex("Bench2026"));
        Assert.True(PasswordHashGate.Verify("Bench2026", Convert.ToHexString(SHA256.HashData("Bench2026"u8))));
    }

    /// <summary>
    /// Length is checked first; an 8-character password that lacks an uppercase letter, a lowercase
    /// letter or a digit gets a message that contains the word uppercase.
    /// </summary>
    [Theory]
    [InlineData(null, "at least 8")]
    [InlineData("Ab1cdef", "at least 8")]
    [InlineData("abcdefg1", "uppercase")]
    [InlineData("ABCDEFG1", "uppercase")]
    [InlineData("Abcdefgh", "uppercase")]
    [InlineData("Abcdefg1", null)]
    public void PasswordPolicyRules(string? password, string? messagePart)
    {
        string? message = PasswordPolicy.Validate(password);

        if (messagePart is null) Assert.Null(message);
        else Assert.Contains(messagePart, message);
    }

    /// <summary>
    /// A key file may start with a // comment line and may end its object with a trailing comma. A
    /// missing secret still parses, giving an empty secret, while broken JSON fails and leaves both
    /// outputs empty.
    /// </summary>
    [Theory]
    [InlineData("// production\n{ \"consumer_key\": \"ck_1\", \"consumer_secret\": \"cs_1\", }", true, "ck_1", "cs_1")]
    [InlineData("{ \"consumer_key\": \"ck_1\" }", true, "ck_1", "")]
    [InlineData("{ consumer_key: ", false, "", "")]
    public void ProductionKeysAreParsed(string json, bool parsed, string key, string secret)
    {
        Assert.Equal(parsed, ProductionKeyParser.TryParse(json, out var consumerKey, out var consumerSecret));
        Assert.Equal((key, secret), (consumerKey, consumerSecret));
    }

    [Fact]
    public void SecureLogLinesDecryptAfterTheirSessionHeader()
    {
        using var rsa = RSA.Create(2048);
        using var aes = Aes.Create();
        // Every line is encrypted with the same AES key and IV that the header carries.
        string Encrypted(string line) => Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(line), aes.IV));
        // The header holds the AES key and IV, each RSA-encrypted with PKCS#1 padding and
        // Base64-encoded, joined by ::.
        var lines = new[]
        {
            "plain line before any header",
            SecureLogDecryptor.SecureHeaderPrefix
                + Convert.ToBase64String(rsa.Encrypt(aes.Key, RSAEncryptionPadding.Pkcs1)) + "::"
                + Convert.ToBase64String(rsa.Encrypt(aes.IV, RSAEncryptionPadding.Pkcs1)),
            Encrypted("ECU detected on COM5"),
            "bm90IGEgbG9nIGxpbmU=",
        };

        var output = SecureLogDecryptor.DecryptLines(lines, rsa.ExportPkcs8PrivateKeyPem());

        // Lines before a header pass through unchanged, the header becomes a marker line, later
        // lines are decrypted, and a Base64 line that does not decrypt becomes [CORRUPTED LINE].
        Assert.Equal(new[] { "plain line before any header", "--- [NEW SECURE SESSION UNLOCKED] ---", "ECU detected on COM5", "[CORRUPTED LINE]" }, output);
    }

    /// <summary>An entitlement code as the store makes it, under the entitlement key and IV.</summary>
    internal static string Code(string text)
    {
        using var aes = Aes.Create();
        aes.Key = SecurityUtils.GetEntitlementKey();
        // AES-CBC under the entitlement key and IV, then Base64, so that
        // ProcessEntitlementResponse can reverse it.
        return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), SecurityUtils.GetEntitlementIV()));
    }

    internal static string Response(string code) => $"{{\"code\":\"{code}\",\"entitlements\":[\"LC\",\"AFR\"]}}";

    [Fact]
    public void EntitlementCodeForTheRightSerialGivesPasswordAndFeatures()
    {

        // The serial inside the code is upper case and the one passed in is lower case, so the
        // comparison ignores case; the text after the colon becomes the password.
        var result = EntitlementService.ProcessEntitlementResponse(Response(Code("MG1A000000000042:7391")), "mg1a000000000042");
        Assert.True(result.Success);
        Assert.Equal("7391", result.UnlockPassword);
        Assert.Equal(new[] { "LC", "AFR" }, result.OnlineFeatureCodes);

        Assert.Equal("Failed: Serial Mismatch.", EntitlementService.ProcessEntitlementResponse(Response(Code("MG1A000000000099:7391")), "MG1A000000000042").ErrorMessage);
        // Base64 that is not a valid ciphertext fails at decryption, while input that is not JSON
        // fails before that step.
        Assert.Equal("Failed to decrypt.", EntitlementService.ProcessEntitlementResponse(Response("bm90IGEgY29kZQ=="), "MG1A000000000042").ErrorMessage);
        Assert.Equal("Empty response from server.", EntitlementService.ProcessEntitlementResponse("<html>", "MG1A000000000042").ErrorMessage);
    }
}
