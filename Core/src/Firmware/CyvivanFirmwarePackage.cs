/*
 * Builds and reads an encrypted firmware container: a 16-byte plaintext IV, then an AES-CBC
 * encrypted fixed header that together with the IV fills the first 512 bytes, then the
 * Deflate-compressed firmware encrypted with the same key and IV. Pack marshals a CyvivanHeaderV1
 * holding the target ECU, version, size and SHA-256 of the raw firmware, writes the file, then
 * reads it back through Unpack. Unpack and ReadHeader share InternalRead, which decrypts the
 * header, checks its magic and, only when asked, decompresses the payload and compares its hash.
 * Pack and InternalRead both clear the key buffer in a finally block.
 */
using Core.Utils;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Core.Firmware;

public class CyvivanFirmwarePackage
{
    /// <summary>
    /// Compared against the decrypted header's Magic field; a mismatch there is how a wrong key or
    /// damaged header is detected.
    /// </summary>
    private static readonly byte[] MagicBytes = "ACFW"u8.ToArray();
    private const byte ContainerVersion = 1;
    /// <summary>
    /// Offset where the payload ciphertext starts: the IV plus the encrypted header must total
    /// exactly this, which Pack checks after writing and InternalRead relies on when reading
    /// HeaderSize - IvSize header bytes.
    /// </summary>
    private const int HeaderSize = 512;
    private const int IvSize = 16;

    public System.Version FirmwareVersion { get; set; } = new System.Version(0, 0, 0);
    public EcuModelId TargetEcuId { get; set; }
    public byte[] PayloadData { get; set; } = Array.Empty<byte>();

    private static byte[] GetSecureKey()
    {
        return Security.EmbeddedKeys.MasterKey();
    }

    public static void Pack(string outputPath, byte[] rawFirmwareData, EcuModelId ecuId, string versionString)
    {
        AppLogger.Info($"Packing firmware for {ecuId} (Version: {versionString}). Payload size: {rawFirmwareData.Length} bytes.", "Pack");
        byte[]? key = null;
        try
        {
            key = GetSecureKey();

            // Any Version TryParse accepts passes, including two-part versions such as 1.2. Their
            // missing Build, -1 in Version, is stored as 0.
            if (!System.Version.TryParse(versionString, out var parsedVersion) || parsedVersion is null)
                throw new ArgumentException($"Invalid firmware version '{versionString}'. Expected a numeric version like 1.2.3.", nameof(versionString));

            // One Aes instance serves header and payload, so every encryptor it creates starts
            // from the same generated IV, the only IV the file stores and the one InternalRead
            // uses for both parts.
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                // Revision is clamped like Build, so "1.2.3" packs as 1, 2, 3, 0; PayloadHash
                // covers the uncompressed, unencrypted firmware bytes.
                var headerObj = new CyvivanHeaderV1
                {
                    Magic = MagicBytes,
                    FormatVersion = ContainerVersion,
                    TargetEcuId = (byte)ecuId,
                    Major = parsedVersion.Major,
                    Minor = parsedVersion.Minor,
                    Build = parsedVersion.Build < 0 ? 0 : parsedVersion.Build,
                    Revision = parsedVersion.Revision < 0 ? 0 : parsedVersion.Revision,
                    PayloadSize = rawFirmwareData.Length,
                    PayloadHash = SHA256.HashData(rawFirmwareData),
                    Reserved = new byte[415]
                };

                // The struct goes through unmanaged memory to get its marshalled byte layout; its
                // size must be 480 to 495 bytes for PKCS7 padding to make the 496-byte ciphertext
                // the alignment check expects.
                byte[] rawHeaderBytes = new byte[Marshal.SizeOf<CyvivanHeaderV1>()];
                IntPtr ptr = Marshal.AllocHGlobal(rawHeaderBytes.Length);
                try
                {
                    Marshal.StructureToPtr(headerObj, ptr, false);
                    Marshal.Copy(ptr, rawHeaderBytes, 0, rawHeaderBytes.Length);
                }
                finally
                {
                    Marshal.FreeHGlobal(ptr);
                }

                using (FileStream fs = new FileStream(outputPath, FileMode.Create))
                using (BinaryWriter bw = new BinaryWriter(fs))
                {
                    bw.Write(aes.IV);

                    using (var encryptor = aes.CreateEncryptor())
                    {
                        byte[] encryptedHeaderBytes = encryptor.TransformFinalBlock(rawHeaderBytes, 0, rawHeaderBytes.Length);
                        bw.Write(encryptedHeaderBytes);
                    }

                    // Guarantees the payload begins where InternalRead seeks; this exception is
                    // thrown before any verification, so the partly written file is not deleted.
                    if (fs.Position != HeaderSize)
                    {
                        var msg = $"Header alignment failed. Expected {HeaderSize}, actual {fs.Position}";
                        AppLogger.Error(msg, method: "Pack");
                        throw new IOException(msg);
                    }

                    // Disposing the DeflateStream first flushes its last block into the
                    // CryptoStream, whose disposal writes the final padded block; both must close
                    // before the file is read back.
                    using (CryptoStream cs = new CryptoStream(fs, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    using (DeflateStream ds = new DeflateStream(cs, CompressionLevel.Optimal))
                    {
                        ds.Write(rawFirmwareData, 0, rawFirmwareData.Length);
                    }
                }

                // Round-trip check: re-read the container we just wrote and compare
                // the payload's hash against the hash of the original source bytes. A
                // container that cannot be decrypted back to the exact source bytes
                // should never leave this function.
                // Unpack throws on a hash mismatch or an unreadable header (it logs why); that, like
                // a null payload, fails the check below, which deletes the file.
                CyvivanFirmwarePackage? verify = null;
                try { verify = Unpack(outputPath); } catch (Exception) { }
                if (verify?.PayloadData is null
                    || !SHA256.HashData(verify.PayloadData).SequenceEqual(headerObj.PayloadHash))
                {
                    // FileMode.Create already replaced any earlier file at outputPath, so after
                    // this delete no file remains there.
                    try { File.Delete(outputPath); } catch { /* best-effort */ }
                    throw new InvalidDataException("Packaged firmware failed round-trip verification; the .acfw was not written correctly and has been removed.");
                }

                AppLogger.Info("Firmware packaging completed and round-trip verified.", "Pack");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("Exception thrown during Pack operation", ex, "Pack");
            throw;
        }
        finally
        {
            if (key != null) Array.Clear(key, 0, key.Length);
        }
    }

    public static CyvivanFirmwarePackage Unpack(string filePath)
    {
        return InternalRead(filePath, readPayload: true);
    }

    /// <summary>
    /// Header-only read: PayloadData stays an empty array and no payload hash is checked, so a
    /// damaged payload is not noticed here.
    /// </summary>
    public static CyvivanFirmwarePackage ReadHeader(string filePath)
    {
        return InternalRead(filePath, readPayload: false);
    }

    private static CyvivanFirmwarePackage InternalRead(string filePath, bool readPayload)
    {
        byte[]? key = null;
        try
        {
            key = GetSecureKey();

            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            using (BinaryReader br = new BinaryReader(fs))
            {
                byte[] iv = br.ReadBytes(IvSize);

                using (Aes aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    // Reads the 496 ciphertext bytes Pack wrote after the IV; a wrong key or
                    // damaged bytes either makes decryption throw or yields a header that fails
                    // the magic check.
                    byte[] encryptedHeaderBytes = br.ReadBytes(HeaderSize - IvSize);
                    byte[] decryptedHeaderBytes;

                    using (var decryptor = aes.CreateDecryptor())
                    {
                        decryptedHeaderBytes = decryptor.TransformFinalBlock(encryptedHeaderBytes, 0, encryptedHeaderBytes.Length);
                    }

                    // Pinning lets the marshaller read the struct straight from the array's
                    // address; the handle is freed even if marshalling throws.
                    GCHandle handle = GCHandle.Alloc(decryptedHeaderBytes, GCHandleType.Pinned);
                    CyvivanHeaderV1 header;
                    try
                    {
                        header = Marshal.PtrToStructure<CyvivanHeaderV1>(handle.AddrOfPinnedObject());
                    }
                    finally
                    {
                        handle.Free();
                    }

                    if (!header.Magic.SequenceEqual(MagicBytes))
                    {
                        AppLogger.Warning("Security validation failed: Invalid Magic Bytes (Incorrect Key or Corrupted Header).", "InternalRead");
                        throw new CryptographicException("Security validation failed (Invalid Key).");
                    }

                    var package = new CyvivanFirmwarePackage
                    {
                        TargetEcuId = (EcuModelId)header.TargetEcuId,
                        FirmwareVersion = header.Revision > 0
                            ? new System.Version(header.Major, header.Minor, header.Build, header.Revision)
                            : new System.Version(header.Major, header.Minor, header.Build)
                    };
                    
                    AppLogger.Info($"Header parsed successfully. Target ECU: {package.TargetEcuId}, Version: {package.FirmwareVersion}", "InternalRead");

                    if (readPayload)
                    {
                        // Seeks to the payload start whatever the header reads consumed; a fresh
                        // decryptor from the same Aes restarts at the stored IV.
                        fs.Seek(HeaderSize, SeekOrigin.Begin);

                        using (CryptoStream cs = new CryptoStream(fs, aes.CreateDecryptor(), CryptoStreamMode.Read))
                        using (DeflateStream ds = new DeflateStream(cs, CompressionMode.Decompress))
                        using (MemoryStream ms = new MemoryStream())
                        {
                            ds.CopyTo(ms);
                            package.PayloadData = ms.ToArray();

                            byte[] actualHash = SHA256.HashData(package.PayloadData);
                            if (!actualHash.SequenceEqual(header.PayloadHash))
                            {
                                AppLogger.Error($"Payload integrity check failed! Expected {BitConverter.ToString(header.PayloadHash)}, but got {BitConverter.ToString(actualHash)}", method: "InternalRead");
                                throw new InvalidDataException("Payload integrity check failed.");
                            }
                        }
                    }

                    return package;
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Exception thrown during InternalRead on file {filePath}", ex, "InternalRead");
            throw;
        }
        finally
        {
            if (key != null) Array.Clear(key, 0, key.Length);
        }
    }
}
