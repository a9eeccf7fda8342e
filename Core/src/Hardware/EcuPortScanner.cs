using Core.Utils;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Threading;

namespace Core.Hardware
{
    public static class EcuPortClassifier
    {
        public static ConnectionType ClassifyConnectionType(string valueName)
        {
            // Registry SERIALCOMM value names look like
            // "\\Device\\VCP0", "\\Device\\BthModem<n>". Match case-insensitively.
            var connectionType = ConnectionType.Unknown;

            // The Bluetooth test comes first, so a name matching both patterns is classed as
            // Bluetooth and skipped by the scanners. Names matching neither pattern stay Unknown
            // and are still probed.
            if (valueName.Contains("BthModem", StringComparison.OrdinalIgnoreCase))
            {
                connectionType = ConnectionType.Bluetooth;
            }
            else if (valueName.Contains("VCP", StringComparison.OrdinalIgnoreCase) ||
                     valueName.Contains("USBSER", StringComparison.OrdinalIgnoreCase) ||
                     valueName.Contains("Silab", StringComparison.OrdinalIgnoreCase) ||
                     valueName.Contains("QCUSB", StringComparison.OrdinalIgnoreCase))
            {
                connectionType = ConnectionType.USB;
            }

            return connectionType;
        }

        public static bool IsBootloaderResponse(byte[] buffer, int bytesRead)
        {
            // At least 8 bytes, starting with 08h followed by FFh.
            return bytesRead >= EcuProtocolHandler.BOOTLOADER_RESPONSE_EXPECTED_LENGTH
                && buffer[0] == EcuProtocolHandler.BOOTLOADER_RESPONSE_EXPECTED_LENGTH
                && buffer[1] == EcuProtocolHandler.BOOTLOADER_RESPONSE_LEADING_BYTE;
        }
    }

    /// <summary>
    /// Centralized, production hardware scanning, detection, and serial communication logic for ECU devices.
    /// This utility encapsulates port enumeration (Bluetooth ports are skipped), handshake protocols for both
    /// operational firmware and bootloader modes, and data retrieval, providing error handling and timeouts.
    /// </summary>
    public static class EcuPortScanner
    {
        // --- Connection State Cache ---
        // Key: Port Name, Value: Port Info & Scan Status
        private static readonly ConcurrentDictionary<string, PortInfo> _knownPorts = new();

        /// <summary>
        /// When true, ECUs running factory firmware are reported as detected.
        /// </summary>
        public static bool AllowFactoryFirmware = false;

        /// <summary>
        /// Retrieves a list of all integrated serial communication port names currently available on the system.
        /// First attempts to read from the Windows Registry (which is the most accurate source),
        /// falling back to the System.IO.Ports API if the Registry key is inaccessible.
        /// </summary>
        private static List<PortInfo> GetSystemPorts()
        {
            var ports = new List<PortInfo>();
            try
            {
                // The registry is the only source of transport type. A port found only through
                // SerialPort.GetPortNames is Unknown and is always probed.
                using (var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM"))
                {
                    if (key != null)
                    {
                        foreach (var valueName in key.GetValueNames())
                        {
                            string? friendlyName = key.GetValue(valueName)?.ToString();
                            if (!string.IsNullOrEmpty(friendlyName))
                            {
                                var connectionType = EcuPortClassifier.ClassifyConnectionType(valueName);
                                ports.Add(new PortInfo(friendlyName, connectionType));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"Registry port enumeration failed: {ex.Message}");
            }

            // Fallback to standard API if registry read failed or returned nothing
            if (ports.Count == 0)
            {
                foreach (var pName in SerialPort.GetPortNames())
                {
                    ports.Add(new PortInfo(pName, ConnectionType.Unknown));
                }
            }

            return ports;
        }

        /// <summary>
        /// Scans all physical communication ports for the presence of a configuration ECU device and logs the action.
        /// </summary>
        /// <param name="forceRefresh">If true, re-scans all ports regardless of cache (e.g. for Diagnostics). If false, uses cache (e.g. for Wizard Navigation).</param>
        /// <returns>A list of results for all functional modules.</returns>
        public static async Task<List<EcuDetectionResult>> ScanForAllEcus(bool forceRefresh = false)
        {
            AppLogger.Info($"Initiating global ECU scan. ForceRefresh: {forceRefresh}");

            var systemPortInfos = GetSystemPorts();
            var systemPortNames = systemPortInfos.Select(p => p.PortName).ToHashSet();

            // Cleanup cache for unplugged devices
            foreach (var knownPortName in _knownPorts.Keys)
            {
                if (!systemPortNames.Contains(knownPortName))
                {
                    _knownPorts.TryRemove(knownPortName, out _);
                }
            }

            var tasks = systemPortInfos.Select(
                async port =>
                {
                    // 1. Get or Create Port Record
                    var portInfo = _knownPorts.GetOrAdd(port.PortName, port);

                    // 2. Skip Bluetooth COM ports to avoid polling flaky virtual
                    //    modem connections.
                    if (portInfo.Type == ConnectionType.Bluetooth)
                    {
                        return null;
                    }

                    // 3. Optimization Check
                    // If NOT forcing refresh, and we've already scanned this port and it's NOT an ECU, skip it.
                    // If it IS an ECU, we might still want to refresh status, but usually cached result is fine for port existence,
                    // We strictly want to verify working condition if forceRefresh is on.
                    if (!forceRefresh && portInfo.HasBeenScanned && !portInfo.IsConfirmedEcu)
                    {
                        return null;
                    }

                    // 4. Probe
                    return await ProbePortAsync(portInfo);
                }).ToList();

            var results = await Task.WhenAll(tasks);

            var foundEcus = results
                .Where(r => r != null && r.IsEcuFound)
                .Select(r => r!)
                .ToList();

            AppLogger.Info($"Global scan complete. Found {foundEcus.Count} ECU(s).");
            return foundEcus;
        }

        /// <summary>
        /// Probes a specific physical communication port for the presence of the configuration ECU device and logs the action.
        /// </summary>
        public static async Task<EcuDetectionResult?> ScanSpecificPortAsync(string portName)
        {
            var ports = GetSystemPorts();
            var port = ports.FirstOrDefault(p => p.PortName == portName) ??
                       new PortInfo(portName, ConnectionType.Unknown);

            // This replaces any cached record, which resets HasBeenScanned before the probe fills
            // it in again.
            _knownPorts.AddOrUpdate(portName, port, (_, _) => port);

            // Bluetooth ports are not probed; they are reported as "no ECU found."
            if (port.Type == ConnectionType.Bluetooth)
            {
                return null;
            }

            return await ProbePortAsync(port);
        }

        public static async Task<EcuDetectionResult?> ScanForBootloaderOnPortAsync(string portName)
        {
            return await Task.Run(() =>
            {
                using var serialPort = new SerialPort(portName, EcuProtocolHandler.BAUD_RATE);
                try
                {
                    serialPort.ReadTimeout = 500;
                    serialPort.WriteTimeout = EcuProtocolHandler.WRITE_TIMEOUT_MS;
                    serialPort.Open();

                    bool foundInBootloader = EcuProtocolHandler.IsEcuInBootloaderMode(serialPort);

                    if (foundInBootloader)
                    {
                        AppLogger.Info($"[{portName}] Bootloader detected successfully.");
                        // The transport is always recorded as USB here, whatever the port actually
                        // is. This method also never updates the cache.
                        return new EcuDetectionResult(portName, ConnectionType.USB);
                    }
                }
                catch (Exception)
                {
                    // Port unavailable or unresponsive: no bootloader on this port.
                }

                return null;
            });
        }

        /// <summary>
        /// Sends commands to a specific port to determine if a functional EcuDevice is connected.
        /// </summary>
        private static async Task<EcuDetectionResult?> ProbePortAsync(PortInfo portInfo)
        {
            return await Task.Run(() =>
            {
                try
                {
                    using var serialPort = new SerialPort(portInfo.PortName, EcuProtocolHandler.BAUD_RATE)
                    {
                        ReadTimeout = EcuProtocolHandler.READ_TIMEOUT_MS,
                        WriteTimeout = EcuProtocolHandler.WRITE_TIMEOUT_MS
                    };

                    serialPort.Open();
                    // This pause gives the device time to settle after Open before the bootloader
                    // probe is written.
                    Thread.Sleep(100);

                    // Bootloader check: send the identification command and look for
                    // the bootloader acknowledge.
                    byte[] bootloaderCommand = EcuProtocolHandler.BOOTLOADER_IDENTIFICATION_COMMAND_RAW;
                    serialPort.Write(bootloaderCommand, 0, bootloaderCommand.Length);
                    Thread.Sleep(50);

                    // If no bytes arrived within 50 ms, the port falls through to the
                    // application-mode probe. A bootloader that answers later is missed.
                    if (serialPort.BytesToRead > 0)
                    {
                        byte[] bootloaderBytes = new byte[16];
                        int bootloaderRead = serialPort.Read(bootloaderBytes, 0, bootloaderBytes.Length);
                        if (EcuPortClassifier.IsBootloaderResponse(bootloaderBytes, bootloaderRead))
                        {
                            AppLogger.Info($"[{portInfo.PortName}] ECU Detected! (Bootloader Mode)");
                            UpdateCache(portInfo, true);
                            return new EcuDetectionResult(portInfo.PortName, portInfo.Type);
                        }
                    }

                    // Application mode: ask for the identifier and classify the answer.
                    serialPort.DiscardInBuffer();
                    serialPort.Write(EcuProtocolHandler.IDENTIFICATION_COMMAND_S);
                    Thread.Sleep(100);

                    if (serialPort.BytesToRead > 0)
                    {
                        byte[] rawBytes = new byte[128];
                        // A single read of at most 128 bytes is taken, so a longer or slower reply
                        // is truncated.
                        int readBytes = serialPort.Read(rawBytes, 0, rawBytes.Length);
                        string identifier = System.Text.Encoding.UTF8.GetString(rawBytes, 0, readBytes).Trim();
                        EcuFirmwareClass firmwareClass = EcuProtocolHandler.ClassifyIdentifier(identifier, AllowFactoryFirmware);

                        // Follow-up read failures do not block detection. A result with a null
                        // serial or bitmap is still returned and cached as an ECU.
                        if (firmwareClass == EcuFirmwareClass.Cyvivan)
                        {
                            string? serialNumber = EcuProtocolHandler.ReadEcuSerialNumber(serialPort);

                            // Leftover serial-number bytes are cleared so they cannot corrupt the
                            // entitlement-page reply.
                            serialPort.DiscardInBuffer();
                            Thread.Sleep(50);
                            byte[]? entitlementHash = EcuProtocolHandler.RequestEntitlementPageHash(serialPort, 0);

                            if (serialNumber == null || entitlementHash == null)
                            {
                                AppLogger.Warning(
                                    $"[{portInfo.PortName}] Cyvivan ECU identified but a follow-up read returned null (serial={(serialNumber == null ? "FAILED" : "ok")}, entitlement-hash={(entitlementHash == null ? "FAILED" : "ok")}). The device may be flaky or busy; displayed values may be incomplete — a rescan re-reads it.");
                            }

                            AppLogger.Info(
                                $"[{portInfo.PortName}] ECU Detected! (App Mode, SN: {serialNumber ?? "UNKNOWN"})");

                            UpdateCache(portInfo, true);
                            return new EcuDetectionResult(
                                portInfo.PortName,
                                portInfo.Type,
                                serialNumber,
                                identifier,
                                entitlementHash,
                                identifier);
                        }

                        // This branch can only be reached when ClassifyIdentifier was given
                        // AllowFactoryFirmware = true.
                        if (firmwareClass == EcuFirmwareClass.Factory)
                        {
                            AppLogger.Info(
                                $"[{portInfo.PortName}] ECU Detected! (FACTORY firmware: {identifier})");
                            UpdateCache(portInfo, true);
                            return EcuDetectionResult.ForFactoryFirmware(
                                portInfo.PortName, portInfo.Type, identifier);
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Port in use by another process.
                }
                catch (Exception)
                {
                    // Unresponsive or not an ECU: recorded as a non-ECU port below.
                }

                // Any failure, including a busy port, marks the port as scanned and not an ECU.
                // Later non-forced scans then skip it until a forced scan runs or the port
                // disappears.
                UpdateCache(portInfo, false);
                return null;
            });
        }

        private static void UpdateCache(PortInfo info, bool isEcu)
        {
            info.HasBeenScanned = true;
            info.IsConfirmedEcu = isEcu;
            _knownPorts[info.PortName] = info;
        }

        /// <summary>
        /// Legacy helper for backward compatibility — returns just the port names of responsive ECU modules.
        /// Always uses forceRefresh=true to preserve legacy behavior.
        /// </summary>
        public static List<string> GetEcuPorts()
        {
            // This blocks the caller until every port has been probed. Task.Run keeps the scan off
            // any caller synchronization context.
            var results = Task.Run(async () => await ScanForAllEcus(true)).GetAwaiter().GetResult();
            return results.Select(r => r.DetectedPort).ToList();
        }
    }
}
