/*
 * Checks the fixed-size tune header block: every field written by SerializeToBlock reads back.
 * DeserializeFromBlock refuses a block of the wrong length, one whose CRC no longer matches, and
 * one with the wrong magic even when its CRC is correct.
 */
using Core.Data;
using Core.Utils;

namespace Tests.Core;

public class TuneHeaderTests
{
    private static CyvivanTuneHeader Sample() => new()
    {
        FormatVersion = 2,
        CalibrationDataSize = 4096,
        CalibrationCrc32 = 0xDEADBEEF,
        EcuFirmwareId = "Cyvivan_X3MG1_v1.2.9_2_a1b2c3d",
        EcuSerialNumber = "MG1A000000000042",
        TunerName = "Bench",
        Timestamp = "2026-12-13T10:00:00Z",
        IsCalibrationLocked = true,
        LockPassword = 4321,
    };

    [Fact]
    public void HeaderReadsBackAndAChangedByteIsRefused()
    {
        var header = Sample();

        byte[] block = header.SerializeToBlock();
        var read = CyvivanTuneHeader.DeserializeFromBlock(block);

        Assert.Equal(CyvivanTuneHeader.HEADER_BLOCK_SIZE, block.Length);
        // The CRC that is read back must equal the one the source header holds after serializing.
        Assert.Equal((2u, 4096u, 0xDEADBEEFu, header.HeaderCrc32), (read.FormatVersion, read.CalibrationDataSize, read.CalibrationCrc32, read.HeaderCrc32));
        Assert.Equal((header.EcuFirmwareId, header.EcuSerialNumber, header.TunerName, header.Timestamp),
            (read.EcuFirmwareId, read.EcuSerialNumber, read.TunerName, read.Timestamp));
        Assert.True(read.IsCalibrationLocked);
        Assert.Equal(4321, read.LockPassword);

        // One flipped bit in the body no longer matches the stored CRC.
        block[30] ^= 0x01;
        var error = Assert.Throws<InvalidDataException>(() => CyvivanTuneHeader.DeserializeFromBlock(block));
        Assert.Contains("CRC", error.Message);
    }

    [Fact]
    public void WrongLengthAndWrongMagicAreRefused()
    {
        byte[] block = Sample().SerializeToBlock();
        Assert.Throws<InvalidDataException>(() => CyvivanTuneHeader.DeserializeFromBlock(block[..255]));

        // A foreign magic with a CRC that matches it passes the CRC check and fails on the magic.
        "XXXX"u8.CopyTo(block);
        // The CRC field at offsets 16 to 19 is zeroed before the whole block is hashed, so the
        // header CRC is taken with its own field set to zero.
        Array.Clear(block, 16, 4);
        BitConverter.TryWriteBytes(block.AsSpan(16, 4), Crc32Util.Calculate(block));
        var error = Assert.Throws<InvalidDataException>(() => CyvivanTuneHeader.DeserializeFromBlock(block));
        Assert.Contains("Magic", error.Message);
    }
}
