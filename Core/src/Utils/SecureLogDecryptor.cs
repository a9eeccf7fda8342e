/*
 * Turns a log of mixed plain and encrypted lines back into readable text. Lines are read in order.
 * A header line carries an AES key and IV, each wrapped with RSA, and opens a session that
 * decrypts every following line until the next header. Lines before any header pass through
 * unchanged, and blank lines are dropped.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Core.Utils;

/// <summary>
/// Decrypts Secure Log V1 lines using the configured RSA private key.
/// </summary>
public static class SecureLogDecryptor
{
    public const string SecureHeaderPrefix = "[CYVIVAN_SECURE_LOG_V1]::ce::";

    /// <summary>
    /// Imports the PEM into a temporary RSA instance that is disposed once the list is built.
    /// </summary>
    public static List<string> DecryptLines(IEnumerable<string> lines, string privateKeyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(privateKeyPem);
        return DecryptLines(lines, rsa);
    }

    public static List<string> DecryptLines(IEnumerable<string> lines, RSA rsa)
    {
        var output = new List<string>();
        Aes? currentAes = null;

        try
        {
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                if (line.StartsWith(SecureHeaderPrefix, StringComparison.Ordinal))
                {
                    try
                    {
                        // The prefix itself supplies the first two segments, so a valid header has
                        // exactly two more: the wrapped key and the wrapped IV. Any other count is
                        // skipped silently and leaves the current session in place.
                        var parts = line.Split("::");
                        if (parts.Length == 4)
                        {
                            var keyBytes = rsa.Decrypt(Convert.FromBase64String(parts[2]), RSAEncryptionPadding.Pkcs1);
                            var ivBytes = rsa.Decrypt(Convert.FromBase64String(parts[3]), RSAEncryptionPadding.Pkcs1);
                            // If either RSA unwrap above throws, this is never reached and the
                            // previous session stays active.
                            currentAes?.Dispose();

                            currentAes = Aes.Create();
                            currentAes.Key = keyBytes;
                            currentAes.IV = ivBytes;
                            currentAes.Mode = CipherMode.CBC;
                            currentAes.Padding = PaddingMode.PKCS7;
                            output.Add("--- [NEW SECURE SESSION UNLOCKED] ---");
                        }
                    }
                    catch
                    {
                        output.Add("--- [ERROR: FAILED TO UNLOCK SESSION HEADER] ---");
                    }

                    continue;
                }

                if (currentAes != null)
                {
                    try
                    {
                        // Each line is a separate CBC message starting from the same session IV,
                        // so a fresh decryptor is made per line.
                        using var decryptor = currentAes.CreateDecryptor();
                        var bytes = Convert.FromBase64String(line);
                        var decrypted = decryptor.TransformFinalBlock(bytes, 0, bytes.Length);
                        output.Add(Encoding.UTF8.GetString(decrypted));
                    }
                    catch
                    {
                        output.Add("[CORRUPTED LINE]");
                    }

                    continue;
                }

                output.Add(line);
            }
        }
        finally
        {
            currentAes?.Dispose();
        }

        return output;
    }
}
