using System.IO.Ports;
using Core.Firmware;
using Core.Hardware;
using EcuStandIn;

namespace Tests.Core;

/// <summary>The ECU jobs through a real SerialPort against the stand-in ECU on a pseudo-terminal.</summary>
public sealed class EcuSerialTests : IDisposable
{
    /// <summary>
    /// Its serial is the X3MG1 prefix plus "A000000000042", which the first test expects as
    /// MG1A000000000042.
    /// </summary>
    private readonly StandInEcu _ecu = new("X3MG1");
    private readonly string _path;
    private readonly SerialPort _port;

    public EcuSerialTests()
    {
        _path = _ecu.Start();
        _port = new SerialPort(_path, EcuProtocolHandler.BAUD_RATE) { ReadTimeout = 500, WriteTimeout = 250 };
    }

    public void Dispose()
    {
        _port.Dispose();
        _ecu.Dispose();
    }

    [Fact]
    public async Task ScanFindsTheEcuAndFollowsItIntoTheBootloaderAndBack()
    {
        var ecu = await EcuPortScanner.ScanSpecificPortAsync(_path);
        Assert.NotNull(ecu);
        Assert.Equal((_path, "MG1A000000000042", "X3MG1", "1.2.9"), (ecu.DetectedPort, ecu.SerialNumber, ecu.ParsedEcuType, ecu.FirmwareVersion));
        Assert.Equal(new byte[4], ecu.RawEntitlementHashPage0);
        Assert.Empty(ecu.EnabledEntitlements);
        Assert.Null(await EcuPortScanner.ScanForBootloaderOnPortAsync(_path));

        _port.Open();
        Assert.True(EcuProtocolHandler.RebootToBootloader(_port));
        Assert.True(EcuProtocolHandler.IsEcuInBootloaderMode(_port));
        _port.Close();
        // After the reboot both scans return a result flagged as bootloader mode, not null.
        Assert.True((await EcuPortScanner.ScanForBootloaderOnPortAsync(_path))!.IsInBootloaderMode);
        Assert.True((await EcuPortScanner.ScanSpecificPortAsync(_path))!.IsInBootloaderMode);

        _port.Open();
        Assert.True(EcuProtocolHandler.RebootToApplication(_port));
        _port.Close();
        Assert.False((await EcuPortScanner.ScanSpecificPortAsync(_path))!.IsInBootloaderMode);
    }

    [Fact]
    public async Task FactoryFirmwareIsReportedOnlyWhenAllowed()
    {
        using var factory = new StandInEcu("ProR", factoryFirmware: true);
        string path = factory.Start();

        // With the default setting factory firmware gives null; once allowed, it is reported
        // flagged as factory, with no serial.
        Assert.Null(await EcuPortScanner.ScanSpecificPortAsync(path));
        EcuPortScanner.AllowFactoryFirmware = true;
        try
        {
            var ecu = await EcuPortScanner.ScanSpecificPortAsync(path);
            Assert.True(ecu!.IsFactoryFirmware);
            Assert.Null(ecu.SerialNumber);
        }
        finally
        {
            // Reset in finally, so later tests scan with the default even if an assertion fails.
            EcuPortScanner.AllowFactoryFirmware = false;
        }
    }

    [Fact]
    public async Task SilentOrMissingPortsAndTheMachinesOwnPortsGiveNoStandIn()
    {
        Assert.Null(await EcuPortScanner.ScanSpecificPortAsync("/tmp/no-such-port-" + Guid.NewGuid()));
        Assert.DoesNotContain(await EcuPortScanner.ScanForAllEcus(forceRefresh: true), e => e.DetectedPort == _path);
        Assert.DoesNotContain(_path, EcuPortScanner.GetEcuPorts());
    }

    [Fact]
    public void CalibrationReadsWritesAndRefusesReadsPastTheEnd()
    {
        _port.Open();
        var progress = new Reports();

        Assert.Equal(2500u, EcuProtocolHandler.GetCalibrationSize(_port));
        Assert.Equal(_ecu.Calibration, EcuProtocolHandler.ReadFullCalibration(_port, 2500, progress));
        Assert.Equal(new[] { 40, 81, 100 }, progress.Values);
        Assert.Equal(_ecu.Calibration[100..116], EcuProtocolHandler.ReadCalibrationRegion(_port, 100, 16));

        byte[] chunk = Enumerable.Repeat((byte)0xA5, 300).ToArray();
        Assert.True(EcuProtocolHandler.SendCalibrationDataChunk(_port, 1024, chunk));
        Assert.True(EcuProtocolHandler.SendBurnCommand(_port));
        Assert.Equal(chunk, EcuProtocolHandler.ReadCalibrationRegion(_port, 1024, 300));

        Assert.Throws<InvalidOperationException>(() => EcuProtocolHandler.ReadCalibrationRegion(_port, 2490, 32));
    }

    [Fact]
    public void CalibrationUnlocksOnlyWithItsLockNumber()
    {
        _port.Open();

        Assert.True(EcuProtocolHandler.SendCalibrationLockCode(_port, 1234));
        Assert.False(EcuProtocolHandler.SendCalibrationUnlockCode(_port, 4321));
        Assert.True(EcuProtocolHandler.SendCalibrationUnlockCode(_port, 1234));
    }

    [Fact]
    public void EntitlementsAreReadAndUnpaidChangesRefused()
    {
        _port.Open();

        Assert.Equal(new byte[4], EcuProtocolHandler.RequestEntitlementPageHash(_port, 0));
        Assert.Equal(EntitlementStatus.IncorrectPassword, EcuProtocolHandler.UnlockEntitlements(_port, "guess"));
        Assert.Equal(EntitlementStatus.SecurityLocked, EcuProtocolHandler.SetEntitlement(_port, new byte[] { 1, 2, 3, 4 }));
        Assert.Equal(EntitlementStatus.InvalidLength, EcuProtocolHandler.UnlockEntitlements(_port, ""));
        Assert.Equal(EntitlementStatus.InvalidLength, EcuProtocolHandler.SetEntitlement(_port, Array.Empty<byte>()));
    }

    [Fact]
    public void ConsoleCommandsReachTheEcu()
    {
        _port.Open();

        Assert.True(EcuProtocolHandler.WriteSerialNumber(_port, "MG1B000000000007"));
        Assert.Equal("MG1B000000000007", EcuProtocolHandler.ReadEcuSerialNumber(_port));
        Assert.False(EcuProtocolHandler.WriteSerialNumber(_port, "MG1B7"));
        Assert.True(EcuProtocolHandler.SetConsoleParameter(_port, "rpm_hard_limit", 7200));
        Assert.Equal("Cyvivan_X3MG1_v1.2.9_2_a1b2c3d", EcuProtocolHandler.GetFirmwareId(_port));
    }

    [Fact]
    public void HealthSnapshotIsReadAndOversizedReadsRefused()
    {
        _port.Open();

        var health = EcuProtocolHandler.ReadHealthSnapshot(_port)!.Value;
        Assert.Equal(EcuStatusFlags.SdPresent | EcuStatusFlags.MainRelayOn | EcuStatusFlags.UsbConnected, health.Flags);
        // The output channels start with the three flags as a little-endian uint; the last code is
        // 0, which reads as "none".
        Assert.Equal("critical=no sd=present lastCode=none", health.ToString());
        Assert.Null(EcuProtocolHandler.ReadOutputChannels(_port, 0, EcuProtocolHandler.MAX_OUTPUT_CHANNEL_READ + 1));
    }

    [Fact]
    public void EngineTypeIsSetAndVerifiedOverTheProtocol()
    {
        _port.Open();
        var transport = new SerialPortTransport(_port);
        var provisioner = new EngineTypeProvisioner(
            (parameter, value) => EcuProtocolHandler.SetConsoleParameter(transport, parameter, value),
            (offset, length) => EcuProtocolHandler.ReadCalibrationRegion(transport, offset, length));

        // The calibration starts with engine_type 0, so the first check is a mismatch; setting
        // writes the id into the first two calibration bytes, and the second check passes.
        Assert.True(provisioner.VerifyEngineType(EcuModelId.X3MG1).Mismatch);
        Assert.True(provisioner.SetEngineType(EcuModelId.X3MG1).AckOk);
        Assert.True(provisioner.VerifyEngineType(EcuModelId.X3MG1).Verified);
    }
}
