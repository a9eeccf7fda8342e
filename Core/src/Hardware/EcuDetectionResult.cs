using System.Collections.ObjectModel;
using Core.EcuConfiguration;
using Core.Models;
using System.Linq;
using System.Text.RegularExpressions;
namespace Core.Hardware
{
    /// <summary>
    /// Represents the structured result of an ECU detection scan.
    /// It separates physical connectivity details from software identification data.
    /// </summary>
    public class EcuDetectionResult : IEquatable<EcuDetectionResult>
    {
        // --- Properties ---

        /// <summary>
        /// The port where the ECU was detected (connectivity).
        /// </summary>
        public string DetectedPort { get; }

        /// <summary>
        /// The transport the ECU was found on (USB / Bluetooth / unknown). Stamped onto
        /// the ECU at discovery from the port classification — it is never detected from
        /// the response bytes.
        /// </summary>
        public ConnectionType ConnectionType { get; }

        /// <summary>
        /// The factory serial number (software data).
        /// </summary>
        public string SerialNumber { get; }

        /// <summary>
        /// The raw, unparsed string response from the ECU's identifier command ('S').
        /// Example: "TS_v2.5.9998_2_a217e0a"
        /// </summary>
        public string RawIdentifierResponse { get; }

        /// <summary>
        /// The raw entitlement bitmap read from page 0. The bitmap is per ECU type:
        /// <see cref="Core.Models.EcuEntitlements.GetProtocolId"/> maps an offered
        /// entitlement to the bit position this data carries for a given ECU type.
        /// Null if the read failed or was unavailable.
        /// </summary>
        public byte[] RawEntitlementHashPage0 { get; }

        /// <summary>
        /// True when the ECU answered as being in bootloader mode. No identification
        /// fields (serial, entitlement bitmap, firmware signature) are populated then.
        /// </summary>
        public bool IsInBootloaderMode { get; }

        /// <summary>
        /// True when the ECU is running factory firmware. Such ECUs are only reported
        /// when detection explicitly allows them
        /// (<see cref="EcuPortScanner.AllowFactoryFirmware"/>).
        /// </summary>
        public bool IsFactoryFirmware { get; }

        /// <summary>
        /// The ECU type parsed from the first identifier token that matches the ECU-type
        /// catalog, or null if no token is a recognised type.
        /// </summary>
        public string ParsedEcuType { get; }

        // Derived from the identifier's leading "vMAJOR.MINOR" token.
        public string FirmwareVersion { get; }

        /// <summary>
        /// The full ECU-returned firmware signature.
        /// </summary>
        public string FirmwareSignature { get; }

        /// <summary>
        /// True when the ECU's firmware does not match the bundled .bin layout.
        /// </summary>
        public bool IsMismatched { get; set; }

        /// <summary>
        /// Determines if a physical ECU was found on the port and software (Identifier) was read successfully.
        /// </summary>
        public bool IsEcuFound => !string.IsNullOrEmpty(DetectedPort);

        // Store parsed entitlements
        public ObservableCollection<string> EnabledEntitlements { get; } = new ObservableCollection<string>();

        // --- Constructors ---

        /// <summary>
        /// Constructor for a fully detected, operational ECU.
        /// </summary>
        public EcuDetectionResult(string detectedPort, ConnectionType connectionType, string serialNumber, string rawIdentifierResponse, byte[] rawEntitlementHashPage0, string firmwareSignature)
        {
            // Only this constructor stores a serial number and an entitlement bitmap. The
            // bootloader and factory paths leave both null, and ParsedEcuType is null on the
            // factory path.
            DetectedPort = detectedPort;
            ConnectionType = connectionType;
            SerialNumber = serialNumber;
            RawIdentifierResponse = rawIdentifierResponse;
            RawEntitlementHashPage0 = rawEntitlementHashPage0;
            FirmwareSignature = firmwareSignature;
            IsInBootloaderMode = false;

            // Parse internal data if the identifier is valid
            ParsedEcuType = ParseEcuTypeFromIdentifier(rawIdentifierResponse);
            FirmwareVersion = ParseFirmwareVersionFromIdentifier(rawIdentifierResponse);

            ParseEntitlements(rawEntitlementHashPage0, ParsedEcuType);
        }

        /// <summary>
        /// Constructor for an ECU that is connected but in 'Bootloader Mode' (e.g., after a firmware update)
        /// and is unresponsive to the standard 'S' identifier command.
        /// </summary>
        public EcuDetectionResult(string detectedPort, ConnectionType connectionType)
        {
            // Serial, identifier, signature, type and version all stay null here, so ToString
            // shows only the port and the bootloader suffix.
            DetectedPort = detectedPort;
            ConnectionType = connectionType;
            IsInBootloaderMode = true;
        }

        /// <summary>
        /// Factory for an ECU running factory firmware — detected only when a caller runs
        /// detection with factory firmware enabled
        /// (<see cref="EcuPortScanner.AllowFactoryFirmware"/>). The firmware signature is
        /// the ECU's 'S' answer.
        /// </summary>
        public static EcuDetectionResult ForFactoryFirmware(
            string detectedPort, ConnectionType connectionType, string factorySignature)
        {
            return new EcuDetectionResult(detectedPort, connectionType, factorySignature);
        }

        private EcuDetectionResult(string detectedPort, ConnectionType connectionType, string factorySignature)
        {
            DetectedPort = detectedPort;
            ConnectionType = connectionType;
            // The factory answer fills both the raw identifier and the signature. ParsedEcuType
            // stays null, so no entitlements are ever listed for a factory ECU.
            RawIdentifierResponse = factorySignature;
            FirmwareSignature = factorySignature;
            FirmwareVersion = ParseFirmwareVersionFromIdentifier(factorySignature);
            IsFactoryFirmware = true;
            IsInBootloaderMode = false;
        }

        // --- Parser Methods ---

        private string ParseEcuTypeFromIdentifier(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier)) return null;

            // App-mode signatures have variable shapes:
            //   "TS_v2.5.9998_2_a217e0a"           (TS3 family)
            //   "Roadster_v2.5.29_2_5d63137"        (Roadster family — lowercase 'v', minor only)
            //   "Roadster_v2.5.30.0_2_55cf368"      (Roadster family — pre-release 4-segment 'vN.N.N.N')
            //   "P30_v2.5.23909_2_08a9995"          (P30 family)
            // Match each token against the shared ECU-type catalog.
            var parts = identifier.ToUpper().Split(new[] { '_', ' ', '-' });
            foreach (var part in parts)
            {
                var match = Core.EcuConfiguration.EcuTypeCatalog.All
                    .FirstOrDefault(t => t.TypeName.Equals(part, StringComparison.OrdinalIgnoreCase));
                if (match != null) return match.TypeName;
            }
            return null;
        }

        private string ParseFirmwareVersionFromIdentifier(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier)) return null;

            // Tolerate:
            //   - optional 'v' / 'V' prefix
            //   - 2, 3, or 4 numeric segments
            //       Release firmware emits 3 (e.g. "v2.5.29", "v2.5.9998").
            //       Pre-release Roadster builds emit 4 (e.g. "v2.5.30.0").
            // Returns the captured substring as-is (no normalisation), so the GUI's
            // "Firmware Version:" caption tracks the ECU's wire value.
            var match = System.Text.RegularExpressions.Regex.Match(
                identifier, @"[vV](\d+\.\d+(\.\d+)*)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // A non-blank identifier with no version token gives "Unknown", while a blank one
            // gives null. Callers see both.
            return match.Success ? match.Groups[1].Value : "Unknown";
        }

        private void ParseEntitlements(byte[] hashBytes, string ecuType)
        {
            EnabledEntitlements.Clear();

            // Four bytes are needed to form the 32-bit mask. Bytes past the fourth are ignored, so
            // only bit positions 0–31 can ever be tested.
            if (hashBytes == null || hashBytes.Length < 4 || string.IsNullOrEmpty(ecuType))
                return;

            // The entitlement bitmap is a per-ECU-type table: the same logical
            // entitlement can have a different bit position for each ECU type. Map the
            // offered entitlements through EcuEntitlements.GetProtocolId rather than
            // assuming the raw bitmap is a flat list of indices.
            int bits = BitConverter.ToInt32(hashBytes, 0);

            foreach (EcuEntitlements.Entitlement entitlement in EcuEntitlements.GetApplicableEntitlementsForEcuType(ecuType))
            {
                int? bit = EcuEntitlements.GetProtocolId(ecuType, entitlement);
                // An entitlement with no protocol id for this ECU type is skipped rather than
                // treated as off. The shift count wraps modulo 32 for an int.
                if (bit is int b && ((bits >> b) & 1) == 1)
                    EnabledEntitlements.Add(EcuEntitlements.GetDisplayName(entitlement));
            }
        }

        // --- Standard Overrides ---

        public override string ToString()
        {
            // This is false only when the port is null or empty. Every constructor sets a port, so
            // this covers results built with an empty name.
            if (!IsEcuFound) return "No ECU Detected";

            var conn = ConnectionType switch
            {
                ConnectionType.USB => " (USB)",
                ConnectionType.Bluetooth => " (BT)",
                _ => ""
            };
            string modeSuffix = IsInBootloaderMode ? " (Bootloader Mode)" : "";
            string snSuffix = !string.IsNullOrEmpty(SerialNumber) ? $" - {SerialNumber}" : "";
            return $"{DetectedPort}{conn}{modeSuffix}{snSuffix}";
        }

        public bool Equals(EcuDetectionResult other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Equality is by port alone, so two readings from the same port compare equal even if
            // the serials differ. GetHashCode uses the same key.
            return DetectedPort == other.DetectedPort;
        }

        public override bool Equals(object obj) => Equals(obj as EcuDetectionResult);

        public override int GetHashCode() => DetectedPort?.GetHashCode() ?? 0;
    }

    /// <summary>
    /// Pure grouping rule for the ECU detection list. Two detections are the same ECU
    /// exactly when they share a non-empty serial number; a serial-less bootloader ECU
    /// keys by its port instead, so it can never absorb a real ECU.
    /// </summary>
    public static class EcuGroupingPolicy
    {
        /// <summary>
        /// For example, serial "A123" maps to "A123" from any port, while a serial-less result on
        /// COM5 maps to "Unknown_COM5". That key can only collide with another serial-less result
        /// on the same port.
        /// </summary>
        public static string KeyFor(EcuDetectionResult result)
            => string.IsNullOrEmpty(result.SerialNumber)
                ? $"Unknown_{result.DetectedPort}"
                : result.SerialNumber;
    }

    /// <summary>
    /// Where the ECU health bytes live in the output channels block of a per-ECU .bin.
    /// The offsets below are the v1.2.9-layout block.
    /// </summary>
    public sealed class OutputChannelLayout
    {
        public int StatusBitfieldOffset { get; init; }    // FIELD_STATUS bitfield (4 bytes LE)
        public int HasCriticalErrorBit { get; init; }     // engine->outputChannels.hasCriticalError
        public int LastErrorCodeOffset { get; init; }     // uint16 carrying the last OBD code

        /// <summary>Default layout (v1.2.9).</summary>
        public static OutputChannelLayout Default => V129;

        /// <summary>Minimum byte length this layout reads.</summary>
        public int RequiredBlockLength =>
            Math.Max(StatusBitfieldOffset + 4, LastErrorCodeOffset + 2);

        /// <summary>Firmware version the offsets correspond to (empty = unverified).</summary>
        public string SourceVersion { get; init; } = "";

        /// <summary>
        /// v1.2.9 layout.
        /// </summary>
        public static OutputChannelLayout V129 { get; } = new()
        {
            StatusBitfieldOffset = 0,
            HasCriticalErrorBit  = 0x10,
            LastErrorCodeOffset  = 138,
            SourceVersion        = "1.2.9",
        };
    }

    /// <summary>
    /// Decoded ECU health snapshot — the parsed view of the FIELD_STATUS bitfield.
    /// Construct via <see cref="Decode"/>; do not new-up outside of tests.
    /// </summary>
    public readonly struct EcuHealthSnapshot
    {
        public EcuStatusFlags Flags { get; }
        public uint RawStatus { get; }
        public ushort LastErrorCode { get; }

        public bool HasCriticalError => Flags.HasFlag(EcuStatusFlags.CriticalError);
        public bool SdPresent        => Flags.HasFlag(EcuStatusFlags.SdPresent);
        public bool SdLogging        => Flags.HasFlag(EcuStatusFlags.SdLogging);
        public bool SdExposedToPc    => Flags.HasFlag(EcuStatusFlags.SdMsd);

        public EcuHealthSnapshot(uint rawStatus, ushort lastErrorCode)
        {
            RawStatus = rawStatus;
            // Bits that have no named flag are kept in Flags and RawStatus, but FlagSummary never
            // prints them.
            Flags = (EcuStatusFlags)rawStatus;
            LastErrorCode = lastErrorCode;
        }

        /// <summary>
        /// Decode a 32-bit FIELD_STATUS bitfield + uint16 lastErrorCode pair from
        /// the given OUTPUT_CHANNELS block. Returns null if the block is too short
        /// to contain the requested bytes (i.e. the firmware doesn't expose them yet).
        /// </summary>
        public static EcuHealthSnapshot? Decode(byte[] block, OutputChannelLayout? layout = null)
        {
            layout ??= OutputChannelLayout.Default;
            if (block == null || block.Length < layout.RequiredBlockLength)
                return null;

            // The four bytes are assembled little-endian by hand, so the result does not depend on
            // machine byte order. Bytes 01 00 00 80 give status 0x80000001.
            int status =
                block[layout.StatusBitfieldOffset + 0] |
                block[layout.StatusBitfieldOffset + 1] << 8 |
                block[layout.StatusBitfieldOffset + 2] << 16 |
                block[layout.StatusBitfieldOffset + 3] << 24;

            // The value is uint16 little-endian. Bytes at offsets 138–139 of 0x2A 0x01 give 0x012A
            // = 298.
            ushort errCode =
                (ushort)(block[layout.LastErrorCodeOffset + 0] |
                         block[layout.LastErrorCodeOffset + 1] << 8);

            return new EcuHealthSnapshot((uint)status, errCode);
        }

        /// <summary>
        /// One-line human summary the CLI / GUI can show next to a .bin.
        /// </summary>
        public string FlagSummary()
        {
            var parts = new List<string>();
            if (Flags.HasFlag(EcuStatusFlags.InjectorFault))  parts.Add("INJECTOR driver fault");
            if (Flags.HasFlag(EcuStatusFlags.IgnitionFault))  parts.Add("IGNITION driver fault");
            if (Flags.HasFlag(EcuStatusFlags.TpsError))       parts.Add("TPS error");
            if (Flags.HasFlag(EcuStatusFlags.Tps2Error))      parts.Add("TPS2 error");
            if (Flags.HasFlag(EcuStatusFlags.CltError))       parts.Add("CLT error");
            if (Flags.HasFlag(EcuStatusFlags.MapError))       parts.Add("MAP error");
            if (Flags.HasFlag(EcuStatusFlags.IatError))       parts.Add("IAT error");
            if (Flags.HasFlag(EcuStatusFlags.TriggerError))   parts.Add("trigger error");
            if (Flags.HasFlag(EcuStatusFlags.PedalError))     parts.Add("pedal error");
            if (Flags.HasFlag(EcuStatusFlags.CheckEngine))    parts.Add("check engine");
            if (Flags.HasFlag(EcuStatusFlags.NeedBurn))       parts.Add("unsaved config");
            return string.Join(", ", parts);
        }

        public string LastErrorCodeDescription =>
            ObdCodeCatalog.Describe(LastErrorCode);

        public override string ToString()
        {
            // SD states are checked in priority order. Logging is reported over USB exposure when
            // both bits are set, and when no SD card is present the other two bits are ignored.
            string sd = !SdPresent ? "absent"
                      : SdLogging  ? "present+logging"
                      : SdExposedToPc ? "present+usb"
                      : "present";
            string flags = FlagSummary();
            return $"critical={(HasCriticalError ? "YES" : "no")} sd={sd} lastCode={LastErrorCodeDescription}"
                 + (flags.Length > 0 ? $" [{flags}]" : "");
        }
    }
}
