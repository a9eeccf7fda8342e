/*
 * Checks how ECU models are named and described: the catalog's order and spreadsheet columns,
 * name-to-id lookup, parsing of a detection identifier into type, version and entitled features,
 * and decoding of a raw health block. The entitlement bitmap is read against the detected model's
 * own header list, so the same bitmap names different features for different models.
 */
using Core.EcuConfiguration;
using Core.Firmware;
using Core.Hardware;

namespace Tests.Core;

public class EcuTypeTests
{
    /// <summary>
    /// Against X3MG1's header list, bits 0 and 2 pick the first and third names, Launch Control and
    /// AFR on Dash.
    /// </summary>
    private static readonly byte[] X3mg1Bitmap = { 0b0000_0101, 0, 0, 0 }; // bits 0 and 2

    [Fact]
    public void CatalogHoldsBothTypesWithTheirSpreadsheetHeaders()
    {
        // Compared as a sequence, so the catalog must hold exactly these two types in this order.
        Assert.Equal(new[] { "ProR", "X3MG1" }, EcuTypeCatalog.All.Select(t => t.TypeName));

        var x3 = EcuTypeCatalog.All.Single(t => t.ModelId == EcuModelId.X3MG1);
        var names = new[] { "Launch Control", "DESS Bypass", "AFR on Dash", "Map Control", "Injector Control", "Flex Fuel Control", "Staged Injection" };
        Assert.Equal(names, x3.EntitlementHeaderKeys);
        // Nine fixed leading columns, then the seven entitlement headers in order, then five
        // trailing ones: 21 columns in all.
        Assert.Equal(
            new[] { "Serial Number", "Board Revision", "Date Assembled", "Assembly Tech", "Sale Number", "Reseller Name", "Software Level", "SD Card Installed", "Special Build" }
                .Concat(names)
                .Concat(new[] { "Build Firmware", "Tune Loaded", "Health Check", "Health Error", "Notes" }),
            x3.UiHeaders);
    }

    /// <summary>
    /// Matching ignores case and finds a model name inside a longer identifier; a name that holds
    /// both models, or neither, gives Unknown.
    /// </summary>
    [Theory]
    [InlineData("X3MG1", EcuModelId.X3MG1)]
    [InlineData("pror", EcuModelId.ProR)]
    [InlineData("Cyvivan_X3MG1_v1.2.9", EcuModelId.X3MG1)]
    [InlineData("ProR-X3MG1 combo", EcuModelId.Unknown)]
    [InlineData("Roadster", EcuModelId.Unknown)]
    public void ModelIdsResolveFromNames(string name, EcuModelId expected)
    {
        Assert.Equal(expected, EcuModelRegistry.GetIdByName(name));
    }

    [Fact]
    public void ModelNamesResolveFromIds()
    {
        Assert.Equal("ProR", EcuModelRegistry.GetNameById(EcuModelId.ProR));
        Assert.Equal("Unknown", EcuModelRegistry.GetNameById(EcuModelId.Unknown));
    }

    [Fact]
    public void DetectionParsesTypeVersionAndEntitlementsOfTheIdentifier()
    {
        // Type and version come from the identifier's segments, X3MG1 and the v-prefixed 1.2.9;
        // when a serial is present, grouping keys on it.
        var ecu = new EcuDetectionResult("COM5", ConnectionType.USB, "MG1A000000000042",
            "Cyvivan_X3MG1_v1.2.9_2_abc1234", X3mg1Bitmap, "Cyvivan_X3MG1_v1.2.9_2_abc1234");

        Assert.Equal("X3MG1", ecu.ParsedEcuType);
        Assert.Equal("1.2.9", ecu.FirmwareVersion);
        Assert.Equal(new[] { "Launch Control", "AFR on Dash" }, ecu.EnabledEntitlements);
        Assert.Equal("COM5 (USB) - MG1A000000000042", ecu.ToString());
        Assert.Equal("MG1A000000000042", EcuGroupingPolicy.KeyFor(ecu));

        // The same bits read against the ProR table name other entitlements.
        var pror = new EcuDetectionResult("COM6", ConnectionType.Unknown, "PR1A000000000001",
            "Cyvivan_ProR_v1.3.0_2_abc1234", X3mg1Bitmap, "");
        Assert.Equal(new[] { "Launch Control", "Injector Control" }, pror.EnabledEntitlements);
    }

    [Fact]
    public void BootloaderAndFactoryResultsCarryNoIdentity()
    {
        // The two-argument form is a bootloader result without a serial, so grouping falls back to
        // Unknown_ plus the port name.
        var bootloader = new EcuDetectionResult("COM7", ConnectionType.Bluetooth);
        Assert.True(bootloader.IsInBootloaderMode);
        Assert.Equal("COM7 (BT) (Bootloader Mode)", bootloader.ToString());
        Assert.Equal("Unknown_COM7", EcuGroupingPolicy.KeyFor(bootloader));

        // Factory firmware yields only a version, taken from the banner's v-prefixed token, and
        // ToString drops the serial part.
        var factory = EcuDetectionResult.ForFactoryFirmware("COM8", ConnectionType.USB, "rusEFI v2024.05.01 f407");
        Assert.True(factory.IsFactoryFirmware);
        Assert.Null(factory.ParsedEcuType);
        Assert.Equal("2024.05.01", factory.FirmwareVersion);
        Assert.Empty(factory.EnabledEntitlements);
        Assert.Equal("COM8 (USB)", factory.ToString());
    }

    [Fact]
    public void HealthSnapshotDecodesFlagsAndLastErrorCode()
    {
        // Flags go in as a 32-bit value at offset 0 and the last error code as a 16-bit value at
        // offset 138.
        var block = new byte[OutputChannelLayout.V129.RequiredBlockLength];
        var flags = EcuStatusFlags.CriticalError | EcuStatusFlags.SdPresent | EcuStatusFlags.SdLogging
                    | EcuStatusFlags.TpsError | EcuStatusFlags.CheckEngine;
        BitConverter.TryWriteBytes(block.AsSpan(0, 4), (uint)flags);
        BitConverter.TryWriteBytes(block.AsSpan(138, 2), (ushort)6027);

        var snapshot = EcuHealthSnapshot.Decode(block)!.Value;

        Assert.Equal(flags, snapshot.Flags);
        Assert.True(snapshot.HasCriticalError);
        Assert.Equal(6027, snapshot.LastErrorCode);
        Assert.Equal("critical=YES sd=present+logging lastCode=CUSTOM_UNEXPECTED_ENGINE_TYPE (6027) [TPS error, check engine]",
            snapshot.ToString());
        // One byte short of the layout's length makes Decode return null.
        Assert.Null(EcuHealthSnapshot.Decode(block[..^1]));
    }

    /// <summary>
    /// Zero reads as none, a known code as its name with the number, and any other code as P plus
    /// four digits, so 298 gives P0298.
    /// </summary>
    [Theory]
    [InlineData(0, "none")]
    [InlineData(6027, "CUSTOM_UNEXPECTED_ENGINE_TYPE (6027)")]
    [InlineData(298, "P0298")]
    public void ErrorCodesAreDescribed(ushort code, string expected)
    {
        Assert.Equal(expected, new EcuHealthSnapshot(0, code).LastErrorCodeDescription);
    }
}
