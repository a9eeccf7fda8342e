/*
 * Round-trips firmware through the package format: Pack writes the payload, target model and
 * version; Unpack returns all three; ReadHeader returns the model and version with an empty
 * payload. A bad version fails at Pack, and a changed payload byte fails Unpack but not
 * ReadHeader.
 */
using Core.Firmware;

namespace Tests.Core;

public class FirmwarePackageTests
{
    /// <summary>
    /// 5000 bytes of i*7 mod 251, so neighbouring bytes differ; byte 40, for example, is 280 mod
    /// 251 = 29.
    /// </summary>
    private static readonly byte[] Payload = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7 % 251)).ToArray();

    [Fact]
    public void PackedFirmwareUnpacksToTheSamePayloadEcuAndVersion()
    {
        using var dir = new TempDir();
        string path = Path.Combine(dir.Path, "fw.acfw");

        CyvivanFirmwarePackage.Pack(path, Payload, EcuModelId.ProR, "1.2.9");
        var unpacked = CyvivanFirmwarePackage.Unpack(path);
        var header = CyvivanFirmwarePackage.ReadHeader(path);

        Assert.Equal(Payload, unpacked.PayloadData);
        Assert.Equal((EcuModelId.ProR, new Version(1, 2, 9)), (unpacked.TargetEcuId, unpacked.FirmwareVersion));
        Assert.Equal((EcuModelId.ProR, new Version(1, 2, 9)), (header.TargetEcuId, header.FirmwareVersion));
        Assert.Empty(header.PayloadData);

        // A two-part version has no build; it is stored as 0.
        CyvivanFirmwarePackage.Pack(path, Payload, EcuModelId.X3MG1, "1.3");
        Assert.Equal(new Version(1, 3, 0), CyvivanFirmwarePackage.ReadHeader(path).FirmwareVersion);
    }

    [Fact]
    public void BadVersionAndChangedPayloadAreRefused()
    {
        using var dir = new TempDir();
        string path = Path.Combine(dir.Path, "fw.acfw");

        Assert.Throws<ArgumentException>(() => CyvivanFirmwarePackage.Pack(path, Payload, EcuModelId.X3MG1, "v1.x"));

        CyvivanFirmwarePackage.Pack(path, Payload, EcuModelId.X3MG1, "1.2.9");
        byte[] file = File.ReadAllBytes(path);
        // Flips one bit 40 bytes past offset 512, inside the part that Unpack checks but
        // ReadHeader does not.
        file[512 + 40] ^= 0x01;
        File.WriteAllBytes(path, file);

        Assert.Throws<InvalidDataException>(() => CyvivanFirmwarePackage.Unpack(path));
        Assert.Equal(EcuModelId.X3MG1, CyvivanFirmwarePackage.ReadHeader(path).TargetEcuId);
    }
}
