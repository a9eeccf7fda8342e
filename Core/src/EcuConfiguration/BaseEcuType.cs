using System.Collections.Generic;
using System.Linq;
using Core.Firmware;
using Core.Models;
using static Core.Models.EcuEntitlements;

namespace Core.EcuConfiguration;

/// <summary>
/// Shared behaviour for ECU type definitions. Holds the spreadsheet column-header
/// lists, which are common to every ECU family, and leaves only the identity and
/// entitlement bits to concrete types. Kept free of UI imports (Avalonia,
/// EcuToolsSuite) on purpose.
/// </summary>
public abstract class BaseEcuType : EcuTypeDefinition
{
    // These column names are the public contract with the Accounting spreadsheet.
    // Keep them in sync with EcuAssemblyData and the CSV importer/exporter.
    private const string SERIAL_NUMBER_STR = "Serial Number";
    private const string BOARD_REVISION_STR = "Board Revision";
    private const string DATE_ASSEMBLED_STR = "Date Assembled";
    private const string ASSEMBLY_TECH_STR = "Assembly Tech";
    private const string SALE_NUMBER_STR = "Sale Number";
    private const string RESELLER_NAME_STR = "Reseller Name";
    private const string SOFTWARE_LEVEL_STR = "Software Level";
    private const string SD_CARD_INSTALLED_STR = "SD Card Installed";
    private const string SPECIAL_BUILD_STR = "Special Build";
    private const string BUILD_FIRMWARE_STR = "Build Firmware";
    private const string CALIBRATION_LOADED_STR = "Tune Loaded";
    private const string HEALTH_CHECK_STR = "Health Check";
    private const string HEALTH_ERROR_STR = "Health Error";
    private const string NOTES_STR = "Notes";

    // UI column headers for the health check
    public const string HealthCheckHeader = HEALTH_CHECK_STR;
    public const string HealthErrorHeader = HEALTH_ERROR_STR;
    public const string SdCardInstalledHeader = SD_CARD_INSTALLED_STR;

    /// <summary>
    /// Maps each entitlement to its spreadsheet column position. The column order in UiHeaders
    /// follows dictionary enumeration order, not these values.
    /// </summary>
    public abstract IReadOnlyDictionary<Entitlement, int> SupportedEntitlements { get; }
    public abstract string TypeName { get; }
    public abstract string SerialNumberPrefix { get; }
    public abstract EcuModelId ModelId { get; }

    /// <summary>
    /// Byte size of one calibration transfer chunk; 1024 unless a type overrides it.
    /// </summary>
    public virtual int ChunkSize => 1024;

    // Display names of the supported entitlements, in dictionary order
    public List<string> EntitlementHeaderKeys => SupportedEntitlements.Keys
        .Select(e => EcuEntitlements.GetDisplayName(e))
        .ToList();

    // Full header row: fixed prefix, entitlement columns, fixed suffix
    public List<string> UiHeaders => CommonHeadersPrefix
        .Concat(EntitlementHeaderKeys)
        .Concat(CommonHeadersSuffix)
        .ToList();

    public virtual string LogoResourcePath => "/Resources/logo.png";
    public virtual string DefaultBoardRevision => "A";
    public virtual int? EngineTypeValue => null;
    public virtual string? EngineTypeEnumName => null;

    // Fixed headers that appear before the dynamic entitlement columns
    protected static readonly List<string> CommonHeadersPrefix =
    [
        SERIAL_NUMBER_STR,
        BOARD_REVISION_STR,
        DATE_ASSEMBLED_STR,
        ASSEMBLY_TECH_STR,
        SALE_NUMBER_STR,
        RESELLER_NAME_STR,
        SOFTWARE_LEVEL_STR,
        SD_CARD_INSTALLED_STR,
        SPECIAL_BUILD_STR
    ];

    // Fixed headers that appear after the dynamic entitlement columns
    protected static readonly List<string> CommonHeadersSuffix =
    [
        BUILD_FIRMWARE_STR,
        CALIBRATION_LOADED_STR,
        HEALTH_CHECK_STR,
        HEALTH_ERROR_STR,
        NOTES_STR
    ];
}
