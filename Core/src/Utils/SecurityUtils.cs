/*
 * Encrypts and decrypts data with AES under the key from EmbeddedKeys.MasterKey, laid out as a
 * 16-byte IV followed by ciphertext. CreateProtectedSecret packs an API key and secret into an
 * ApiSecretContainer struct, marshals it to bytes and writes the encrypted result to a file.
 * LoadSecrets and LoadSecretsFromBytes reverse that and check the magic bytes. ProtectBytes and
 * UnprotectBytes apply the same scheme to arbitrary bytes.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Core.Security;

namespace Core.Utils;

/// <summary>
/// Provides encryption and decryption utilities for entitlement codes and API secrets using AES-256.
/// Centrally manages the Master Key bookkeeping for the application.
/// </summary>
public static class SecurityUtils
{
    private static byte[] GetMasterKey() => EmbeddedKeys.MasterKey();

    private const int IvSize = 16;

    /// <summary>
    /// Written into every container and compared on load to reject a blob that decrypted to
    /// something else.
    /// </summary>
    private static readonly byte[] SecretMagic = Encoding.ASCII.GetBytes("SECR");

    /// <summary>
    /// Returns the 32-byte AES-256 key used to encrypt the Online Entitlement code.
    /// </summary>
    public static byte[] GetEntitlementKey() => EmbeddedKeys.EntitlementKey();

    /// <summary>
    /// Returns the 16-byte AES IV used to encrypt the Online Entitlement code.
    /// </summary>
    public static byte[] GetEntitlementIV() => EmbeddedKeys.EntitlementIV();
    
    public static void CreateProtectedSecret(string key, string secret, string outputPath)
    {
        var container = new ApiSecretContainer
        {
            Magic = SecretMagic,
            Version = 1,
            ConsumerKey = new byte[64],
            ConsumerSecret = new byte[64]
        };

        // Fields are fixed 64-byte buffers: shorter values are zero-padded, which the loader
        // strips with TrimEnd, and a value over 64 UTF-8 bytes makes CopyTo throw.
        Encoding.UTF8.GetBytes(key).CopyTo(container.ConsumerKey, 0);
        Encoding.UTF8.GetBytes(secret).CopyTo(container.ConsumerSecret, 0);

        using (var ms = new MemoryStream())
        {
            ms.Write(container.Magic);
            ms.WriteByte(container.Version);
            ms.Write(container.ConsumerKey);
            ms.Write(container.ConsumerSecret);
            // The hash covers magic, version, key and secret in that order and is computed before
            // marshalling, so it is part of the encrypted struct.
            container.StructureHash = SHA256.HashData(ms.ToArray());
        }

        var structBytes = new byte[Marshal.SizeOf<ApiSecretContainer>()];
        // Pinned so the array's address stays fixed while StructureToPtr writes the struct's
        // native layout into it.
        var handle = GCHandle.Alloc(structBytes, GCHandleType.Pinned);
        try { Marshal.StructureToPtr(container, handle.AddrOfPinnedObject(), false); }
        finally { handle.Free(); }

        using var aes = Aes.Create();
        aes.Key = GetMasterKey();
        // A new random IV per file; it is stored unencrypted at the start of the file so the
        // loader can read it back.
        aes.GenerateIV();

        using var fs = new FileStream(outputPath, FileMode.Create);
        fs.Write(aes.IV, 0, IvSize);
        using var encryptor = aes.CreateEncryptor();
        var encryptedData = encryptor.TransformFinalBlock(structBytes, 0, structBytes.Length);
        fs.Write(encryptedData, 0, encryptedData.Length);
    }

    public static (string Key, string Secret) LoadSecrets(string binPath)
    {
        return LoadSecretsFromBytes(File.ReadAllBytes(binPath));
    }

    public static (string Key, string Secret) LoadSecretsFromBytes(byte[] data)
    {
        // Anything shorter than the IV plus the struct's size cannot hold a full container, so it
        // is rejected before decryption.
        int requiredLength = IvSize + Marshal.SizeOf<ApiSecretContainer>();
        if (data.Length < requiredLength)
        {
            AppLogger.Warning(
                $"Secret payload too short: received {data.Length} bytes, expected at least {requiredLength}.");
            throw new CryptographicException("Secret data is truncated or invalid.");
        }

        using var ms = new MemoryStream(data);
        var iv = new byte[IvSize];
        ms.Read(iv, 0, IvSize);
        var cipher = new byte[data.Length - IvSize];
        ms.Read(cipher, 0, cipher.Length);

        using var aes = Aes.Create();
        aes.Key = GetMasterKey();
        aes.IV = iv;
        using var decryptor = aes.CreateDecryptor();
        var raw = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);

        var handle = GCHandle.Alloc(raw, GCHandleType.Pinned);
        try
        {
            var container = Marshal.PtrToStructure<ApiSecretContainer>(handle.AddrOfPinnedObject());
            if (!container.Magic.SequenceEqual(SecretMagic))
                throw new CryptographicException("Security validation failed.");

            return (Encoding.UTF8.GetString(container.ConsumerKey).TrimEnd('\0'),
                    Encoding.UTF8.GetString(container.ConsumerSecret).TrimEnd('\0'));
        }
        finally { handle.Free(); }
    }

    /// <summary>Wrap bytes with AES-256-CBC + random IV. Output layout is [16-byte IV][cipher].</summary>
    public static byte[] ProtectBytes(byte[] plain)
    {
        using var aes = Aes.Create();
        aes.Key = GetMasterKey();
        aes.GenerateIV();
        using var ms = new MemoryStream();
        ms.Write(aes.IV, 0, IvSize);
        using (var enc = aes.CreateEncryptor())
        {
            // Aes.Create defaults to CBC with PKCS7 padding, so the cipher is rounded up to the
            // next 16-byte block. Example: 20 plain bytes become 32 cipher bytes and a 48-byte
            // result.
            var cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
            ms.Write(cipher, 0, cipher.Length);
        }
        return ms.ToArray();
    }

    /// <summary>Reverse of ProtectBytes. Throws CryptographicException if the blob is truncated or invalid.</summary>
    public static byte[] UnprotectBytes(byte[] data)
    {
        if (data.Length < IvSize) throw new CryptographicException("Protected data is truncated or invalid.");
        using var aes = Aes.Create();
        aes.Key = GetMasterKey();
        var iv = new byte[IvSize];
        Array.Copy(data, 0, iv, 0, IvSize);
        aes.IV = iv;
        using var dec = aes.CreateDecryptor();
        return dec.TransformFinalBlock(data, IvSize, data.Length - IvSize);
    }
}
