// Detects the ECU on a serial port with Core and prints what it reads from it.
using System.IO.Ports;
using Core.Firmware;
using Core.Hardware;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: CoreExample <port>");
    return 2;
}

// Null means no ECU answered on the port; a board in bootloader mode also ends the program with
// exit code 1, before any port is opened here.
var ecu = await EcuPortScanner.ScanSpecificPortAsync(args[0]);
if (ecu is null || ecu.IsInBootloaderMode)
{
    Console.WriteLine(ecu is null ? $"No ECU answered on {args[0]}." : $"ECU in bootloader mode: {ecu}");
    return 1;
}
Console.WriteLine($"{ecu.ParsedEcuType} ECU on {ecu.DetectedPort}: serial {ecu.SerialNumber}, firmware {ecu.FirmwareVersion}");
Console.WriteLine($"Entitlements: {(ecu.EnabledEntitlements.Count == 0 ? "none" : string.Join(", ", ecu.EnabledEntitlements))}");

// The port uses the handler's baud rate and timeouts, and the using declaration disposes it when
// the program returns.
using var port = new SerialPort(ecu.DetectedPort, EcuProtocolHandler.BAUD_RATE)
{
    ReadTimeout = EcuProtocolHandler.READ_TIMEOUT_MS,
    WriteTimeout = EcuProtocolHandler.WRITE_TIMEOUT_MS,
};
port.Open();
var transport = new SerialPortTransport(port);
// The provisioner reaches the ECU only through these two delegates, console set commands and
// calibration region reads, both over the same transport.
var provisioner = new EngineTypeProvisioner(
    (parameter, value) => EcuProtocolHandler.SetConsoleParameter(transport, parameter, value),
    (offset, length) => EcuProtocolHandler.ReadCalibrationRegion(transport, offset, length)!);

Console.WriteLine($"Health: {EcuProtocolHandler.ReadHealthSnapshot(transport)?.ToString() ?? "unreadable"}");
// The model id comes from the parsed type name and is checked against engine_type.
Console.WriteLine($"engine_type: {provisioner.VerifyEngineType(EcuModelRegistry.GetIdByName(ecu.ParsedEcuType)).Message}");
Console.WriteLine($"Calibration size: {EcuProtocolHandler.GetCalibrationSize(transport)} bytes");
return 0;
