using System;
using System.IO;
using System.Linq;
using System.Text;
using Core.Utils;


namespace Core.Data;

/// <summary>
/// Represents the mathematical structure of an Cyvivan Tune Data file (.advt). 
/// Defines the strict 256-byte header block used to transit ECU configs and tune data.
/// </summary>
public class CyvivanTuneHeader
{
    /// <summary>
    /// Fields take 4 + 4×4 + 64 + 16 + 64 + 32 + 1 + 2 = 199 bytes, and the rest up to 256 is zero
    /// padding. Salt and IV are not serialised.
    /// </summary>
    public const int HEADER_BLOCK_SIZE = 256; // 256 bytes requested for header block

    // Fixed-size character array lengths
    public const int FW_ID_SIZE = 64;
    public const int SERIAL_SIZE = 16;
    public const int TUNER_NAME_SIZE = 64;
    public const int TIMESTAMP_SIZE = 32;

    public static readonly byte[] MAGIC_BYTES = Encoding.ASCII.GetBytes("AITF");

    public uint FormatVersion { get; set; }
    public uint CalibrationDataSize { get; set; }
    public uint CalibrationCrc32 { get; set; }
    public uint HeaderCrc32 { get; set; }

    private readonly byte[] _ecuFirmwareIdBytes = new byte[FW_ID_SIZE];
    public string EcuFirmwareId
    {
        get => GetStringFromBytes(_ecuFirmwareIdBytes);
        set => SetBytesFromString(_ecuFirmwareIdBytes, value);
    }

    private readonly byte[] _ecuSerialNumberBytes = new byte[SERIAL_SIZE];
    public string EcuSerialNumber
    {
        get => GetStringFromBytes(_ecuSerialNumberBytes);
        set => SetBytesFromString(_ecuSerialNumberBytes, value);
    }

    private readonly byte[] _tunerNameBytes = new byte[TUNER_NAME_SIZE];
    public string TunerName
    {
        get => GetStringFromBytes(_tunerNameBytes);
        set => SetBytesFromString(_tunerNameBytes, value);
    }

    private readonly byte[] _timestampBytes = new byte[TIMESTAMP_SIZE];
    public string Timestamp
    {
        get => GetStringFromBytes(_timestampBytes);
        set => SetBytesFromString(_timestampBytes, value);
    }

    public byte[] Salt { get; set; } = new byte[16];
    public byte[] IV { get; set; } = new byte[16];

    public bool IsCalibrationLocked { get; set; }
    public ushort LockPassword { get; set; }

    /// <summary>
    /// Values are truncated to the field size without a terminator. A value that exactly fills the
    /// field has no NUL, and non-ASCII characters become '?'.
    /// </summary>
    private void SetBytesFromString(byte[] targetArray, string? value)
    {
        Array.Clear(targetArray, 0, targetArray.Length);
        if (string.IsNullOrEmpty(value)) return;

        byte[] stringBytes = Encoding.ASCII.GetBytes(value);
        Array.Copy(stringBytes, targetArray, Math.Min(stringBytes.Length, targetArray.Length));
    }

    private string GetStringFromBytes(byte[] sourceArray)
    {
        // Reads up to the first NUL, or the whole field when there is none.
        int terminationIndex = Array.IndexOf(sourceArray, (byte)0);
        int validLength = terminationIndex >= 0 ? terminationIndex : sourceArray.Length;
        return Encoding.ASCII.GetString(sourceArray, 0, validLength);
    }

    /// <summary>
    /// Parses an exact 256-byte block into a typed CyvivanTuneHeader.
    /// Validates the structural magic signature and the header's own CRC.
    /// </summary>
    public static CyvivanTuneHeader DeserializeFromBlock(byte[] headerBlock)
    {
        // Throws NullReferenceException when headerBlock is null.
        if (headerBlock.Length != HEADER_BLOCK_SIZE)
        {
            string msg = $"Header block must be exactly {HEADER_BLOCK_SIZE} bytes.";
            AppLogger.Error($"Invalid header block length. Expected {HEADER_BLOCK_SIZE} bytes, but received {headerBlock.Length} bytes.", method: "DeserializeFromBlock");
            throw new InvalidDataException(msg);
        }

        // Validate header CRC: zero the crc32 field (wire offset 16..19) and re-calculate.
        // If value mismatch, user manually tampered with file or it is corrupt.
        uint storedCrc = BitConverter.ToUInt32(headerBlock, 16);
        byte[] copyForCrc = (byte[])headerBlock.Clone();
        Array.Clear(copyForCrc, 16, 4);
        // The CRC is checked before the magic, so a non-header block reports a CRC mismatch rather
        // than a bad magic.
        uint actualCrc = Crc32Util.Calculate(copyForCrc);

        if (storedCrc != actualCrc)
        {
            AppLogger.Error($"Header CRC checksum failed! Stored: 0x{storedCrc:X8}, Calculated: 0x{actualCrc:X8}", method: "DeserializeFromBlock");
            throw new InvalidDataException("Header CRC mismatch. The file header is corrupt or tampered with.");
        }

        using var ms = new MemoryStream(headerBlock);
        using var br = new BinaryReader(ms);

        var magic = br.ReadBytes(4);
        if (!magic.SequenceEqual(MAGIC_BYTES))
            throw new InvalidDataException("Invalid file format. Magic number mismatch.");

        var header = new CyvivanTuneHeader
        {
            FormatVersion = br.ReadUInt32(),
            CalibrationDataSize = br.ReadUInt32(),
            CalibrationCrc32 = br.ReadUInt32(),
            HeaderCrc32 = br.ReadUInt32(),
        };

        Array.Copy(br.ReadBytes(FW_ID_SIZE), header._ecuFirmwareIdBytes, FW_ID_SIZE);
        Array.Copy(br.ReadBytes(SERIAL_SIZE), header._ecuSerialNumberBytes, SERIAL_SIZE);
        Array.Copy(br.ReadBytes(TUNER_NAME_SIZE), header._tunerNameBytes, TUNER_NAME_SIZE);
        Array.Copy(br.ReadBytes(TIMESTAMP_SIZE), header._timestampBytes, TIMESTAMP_SIZE);

        // Any byte other than 1 reads as unlocked.
        header.IsCalibrationLocked = br.ReadByte() == 1;
        header.LockPassword = br.ReadUInt16();

        return header;
    }

    /// <summary>
    /// Serializes the C# instance into a precisely padded 256-byte block array.
    /// Calculate and embed its mathematical CRC-32 representation before returning.
    /// </summary>
    public byte[] SerializeToBlock()
    {
        // The capacity is only a hint. Padding below brings the block to 256 bytes, but if the
        // fields ever exceeded 256 the block would grow and the reader would reject it.
        using var ms = new MemoryStream(HEADER_BLOCK_SIZE);
        using var bw = new BinaryWriter(ms);

        bw.Write(MAGIC_BYTES);
        bw.Write(FormatVersion);
        bw.Write(CalibrationDataSize);
        bw.Write(CalibrationCrc32);
        // Keeps the CRC field zero while the CRC is computed, so reader and writer hash the same
        // bytes.
        bw.Write(0u); // Force zero HeaderCrc32 during computational serialization

        bw.Write(_ecuFirmwareIdBytes);
        bw.Write(_ecuSerialNumberBytes);
        bw.Write(_tunerNameBytes);
        bw.Write(_timestampBytes);

        bw.Write((byte)(IsCalibrationLocked ? 1 : 0));
        bw.Write(LockPassword);

        int paddingNeeded = HEADER_BLOCK_SIZE - (int)ms.Position;
        if (paddingNeeded > 0)
        {
            bw.Write(new byte[paddingNeeded]);
        }

        byte[] completeBlock = ms.ToArray();

        // Calculate the structural CRC and cleanly patch it into bytes 16..19
        HeaderCrc32 = Crc32Util.Calculate(completeBlock);
        // BitConverter uses machine byte order, matching the BitConverter read in
        // DeserializeFromBlock. On little-endian hosts it is the same as BinaryWriter's order.
        BitConverter.TryWriteBytes(new Span<byte>(completeBlock, 16, 4), HeaderCrc32);

        return completeBlock;
    }
}
