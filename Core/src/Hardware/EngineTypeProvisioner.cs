using System;
using System.Collections.Generic;
using System.Linq;
using Core.EcuConfiguration;
using Core.Firmware;

namespace Core.Hardware;

/// <summary>
/// The centralized, model-keyed table of correct board <c>engine_type</c> defaults, drawn from the
/// ECU type catalog. Pure, no transport.
/// </summary>
public static class EngineTypeCatalog
{
    /// <summary>Console variable name for the parameter.</summary>
    public const string ConsoleToken = "engine_type";

    /// <summary>Read-back location: offset and length of the 16-bit engine_type.</summary>
    public const uint ReadPageOffset = 0;
    public const int ReadByteLength = 2;

    /// <summary>Read-back tolerance mask: a uint16 read is masked to the low 7 bits (and compared to the catalog value).</summary>
    public const ushort ReadValueMask = 0x7F;

    public const int DefaultFrankensoValue = 0;

    /// <summary>
    /// Built once from the ECU type catalog; models with ModelId Unknown or no engine_type value are
    /// left out, so they count as unknown. ToDictionary throws if two catalog entries share a
    /// ModelId.
    /// </summary>
    private static readonly IReadOnlyDictionary<EcuModelId, EngineTypeDef> ByModel =
        EcuTypeCatalog.All
            .Where(m => m.ModelId != EcuModelId.Unknown && m.EngineTypeValue.HasValue)
            .ToDictionary(m => m.ModelId, m => new EngineTypeDef(m.EngineTypeValue!.Value, m.EngineTypeEnumName ?? "", m.ModelId));

    public readonly record struct EngineTypeDef(int Value, string EnumName, EcuModelId Model)
    {
        public override string ToString() => $"{EnumName} ({Value})";
    }

    /// <summary>Whether a board model has a correct-default mapping in the table.</summary>
    public static bool IsKnownModel(EcuModelId model) => ByModel.ContainsKey(model);

    /// <summary>Tries to get the correct default for a board model. Returns false for an unmodeled board.</summary>
    public static bool TryGetForModel(EcuModelId model, out EngineTypeDef def) => ByModel.TryGetValue(model, out def);

    /// <summary>
    /// The CORRECT default engine_type for a board model. Throws if the model is unknown — callers must
    /// refuse to set on an unmodeled board rather than guess (setting the wrong type latches 6027 and persists).
    /// </summary>
    public static EngineTypeDef ForModel(EcuModelId model)
    {
        // No fallback value is returned; an unmapped model always throws, so the caller has to
        // handle refusal explicitly.
        if (!ByModel.TryGetValue(model, out var def))
            throw new KeyNotFoundException(
                $"No engine_type mapping for model '{model}'. Refusing to guess — an unknown board must not have " +
                $"its engine_type set, because a wrong value latches CUSTOM_UNEXPECTED_ENGINE_TYPE (6027) and persists.");
        return def;
    }

    /// <summary>True if the value matches our correct-default for the given model (post-set verification).</summary>
    public static bool IsCorrectForModel(EcuModelId model, int value)
        => ByModel.TryGetValue(model, out var def) && def.Value == value;

    /// <summary>
    /// Decodes a 16-bit read-back per the catalog's read convention: mask to the low 7 bits
    /// (<c>engine_type</c> has no scale — value-to-value).
    /// </summary>
    public static int DecodeReadback(ushort rawU16) => rawU16 & ReadValueMask;

    /// <summary>
    /// Describes a masked engine_type value for diagnostics/verification: the known enum name if
    /// it matches a catalogued definition, otherwise the raw number with a cautionary note.
    /// </summary>
    public static string DescribeValue(int value)
    {
        // Catalogued names are checked before the fallback cases, so a catalog entry with value 0,
        // 35 or 127 takes precedence over the fixed text below.
        foreach (var def in EcuTypeCatalog.All)
        {
            if (def.EngineTypeValue == value)
                return $"{def.EngineTypeEnumName} ({value})";
        }

        // Unknown / non-Cyvivan.
        return value switch
        {
            35 => "POLARIS (35) — Slingshot defaults, NOT an Cyvivan board default",
            DefaultFrankensoValue => "DEFAULT_FRANKENSO (0) — virgin/uninitialized; not compiled in for our boards (source of 6027)",
            ReadValueMask => "0x7F (127) — blank flash (engineType read as 0xFFFF); board is uninitialized",
            _ => $"engine_type {value} — not a recognized Cyvivan board default",
        };
    }
}

/// <summary>
/// Sets + verifies the board's <c>engine_type</c>. It sets <c>engine_type</c> to the CORRECT per-model
/// default, which resets the whole ECU configuration to that board's defaults AND commits to flash —
/// it must run BEFORE writing any customer calibration, or it erases the loaded calibration.
///
/// Verification reads the little-endian uint16 back, masks it to 0x7F, and compares it to the
/// catalog default.
/// </summary>
public sealed class EngineTypeProvisioner
{
    public delegate bool SetParameterSender(string parameter, int value);
    public delegate byte[] CalibrationRegionReader(uint offset, int length);

    private readonly SetParameterSender _set;
    private readonly CalibrationRegionReader? _read;

    public EngineTypeProvisioner(SetParameterSender setParameter, CalibrationRegionReader? readCalibrationRegion = null)
    {
        // Setting is required; reading is optional, and without it only ReadEngineType and
        // VerifyEngineType are unavailable.
        _set = setParameter ?? throw new ArgumentNullException(nameof(setParameter));
        _read = readCalibrationRegion;
    }

    /// <summary>Result of a <see cref="SetEngineType"/> attempt.</summary>
    public sealed record SetEngineTypeResult(
        bool Attempted,
        bool Acknowledged,
        EcuModelId Model,
        int Value,
        string EnumName,
        string ConsoleLine,
        string[] Warnings,
        string? RejectedReason)
    {
        /// <summary>True when sent and acknowledged (refusal of an unknown model aside).</summary>
        public bool AckOk => Attempted && Acknowledged && RejectedReason is null;
    }

    /// <summary>
    /// Attached to every accepted preview and therefore to every set result; refused results carry
    /// an empty array.
    /// </summary>
    private static readonly string[] AlwaysWarnings =
    {
        "DESTRUCTIVE: setting engine_type resets the ECU configuration to board defaults and commits to flash — any loaded calibration is erased. Run this BEFORE writing the customer calibration, never after.",
        "The ack confirms the command was received, not that the value was accepted. Verify with a read-back.",
    };

    /// <summary>Pure builder (no transport): the console command + guardrails that would be sent.</summary>
    public static SetEngineTypeResult PreviewSet(EcuModelId model)
    {
        if (!EngineTypeCatalog.TryGetForModel(model, out var def))
            return new SetEngineTypeResult(false, false, model, -1, "(unknown)", "",
                Array.Empty<string>(),
                $"No engine_type mapping for model '{model}'. Refusing to set — an unknown board " +
                $"must not have engine_type written (a wrong value latches 6027 and persists).");

        // Re-checks the entry just looked up against the same table; with a single dictionary this
        // holds whenever TryGetForModel succeeded, so no command is built unless both agree.
        if (!EngineTypeCatalog.IsCorrectForModel(model, def.Value))
            return new SetEngineTypeResult(false, false, model, def.Value, def.EnumName, "",
                Array.Empty<string>(),
                $"Internal guard: {def} failed IsCorrectForModel({model}). Refusing to send.");

        var line = EcuProtocolHandler.FormatSetCommand(EngineTypeCatalog.ConsoleToken, def.Value);
        return new SetEngineTypeResult(false, false, model, def.Value, def.EnumName, line, AlwaysWarnings, null);
    }

    /// <summary>
    /// Sets the CORRECT per-model default <c>engine_type</c> through the provided delegate.
    /// An unknown model is refused without sending anything.
    /// </summary>
    public SetEngineTypeResult SetEngineType(EcuModelId model)
    {
        var preview = PreviewSet(model);
        // A refused preview is returned untouched, so Attempted stays false and the delegate is
        // never called for an unknown model.
        if (preview.RejectedReason != null) return preview;

        bool ok = _set(EngineTypeCatalog.ConsoleToken, preview.Value);
        // Only Attempted and Acknowledged change; the command line, value and warnings come from
        // the preview, so what is shown before sending matches what is sent.
        return preview with { Attempted = true, Acknowledged = ok };
    }

    /// <summary>Decode a raw little-endian 16-bit engine_type read per the catalog read convention.</summary>
    public static EngineTypeReadback DecodeRegion(byte[]? region)
    {
        // A null or short region counts as unreadable instead of throwing, so verification can
        // report an inconclusive result.
        if (region == null || region.Length < EngineTypeCatalog.ReadByteLength)
            return EngineTypeReadback.Failed;
        // The low byte comes first, so bytes { 0x05, 0x00 } read as 5; a blank region { 0xFF, 0xFF
        // } gives 0xFFFF, which the mask turns into 127.
        ushort raw = (ushort)(region[0] | (region[1] << 8)); // little-endian
        int value = EngineTypeCatalog.DecodeReadback(raw);
        return new EngineTypeReadback(true, value, EngineTypeCatalog.DescribeValue(value), region);
    }

    /// <summary>
    /// Reads the reported engine_type (little-endian uint16) from the ECU at the read-back offset.
    /// Throws if no reader was supplied at construction.
    /// </summary>
    public EngineTypeReadback ReadEngineType()
    {
        if (_read == null)
            throw new InvalidOperationException(
                "This EngineTypeProvisioner was created without a calibration reader; readback/verify is " +
                "unavailable. Supply the readCalibrationRegion delegate to enable it.");

        byte[] region = _read(EngineTypeCatalog.ReadPageOffset, EngineTypeCatalog.ReadByteLength);
        return DecodeRegion(region);
    }

    /// <summary>
    /// Verifies the ECU reports the model's correct engine_type (mask to 0x7F, compare to catalog).
    /// </summary>
    public EngineTypeVerification VerifyEngineType(EcuModelId model)
    {
        // An unknown model is reported before any read, so a missing reader does not throw in this
        // case.
        if (!EngineTypeCatalog.TryGetForModel(model, out var def))
            return new EngineTypeVerification(false, model, -1, -1, "(n/a)",
                $"No engine_type mapping for model '{model}'; cannot verify.");

        // Throws InvalidOperationException when no reader was supplied; that case is not turned
        // into a result.
        var readback = ReadEngineType();
        if (!readback.Read)
            return new EngineTypeVerification(false, model, def.Value, -1, "unreadable",
                "Could not read engine_type back from the ECU; verification inconclusive.");

        // The read value is already masked, so a stored value whose low 7 bits equal the default
        // also passes.
        bool verified = readback.Value == def.Value;
        string message = verified
            ? $"OK — ECU reports {readback.Description}, matches {model}."
            : $"MISMATCH — {model} should be {def} but ECU reports {readback.Description}. " +
              (readback.Value == EngineTypeCatalog.DefaultFrankensoValue || readback.Value == EngineTypeCatalog.ReadValueMask
                  ? "Board looks uninitialized (virgin/blank config)."
                  : "Board is set to the WRONG engine type.");

        return new EngineTypeVerification(verified, model, def.Value, readback.Value, readback.Description, message);
    }

    /// <summary>A decoded, masked read-back of engine_type.</summary>
    public sealed record EngineTypeReadback(bool Read, int Value, string Description, byte[]? RawBytes)
    {
        /// <summary>
        /// Value -1 lies outside the 0..127 range a masked read can produce, so it never matches a
        /// catalog default.
        /// </summary>
        public static EngineTypeReadback Failed => new(false, -1, "unreadable", null);
    }
    public sealed record EngineTypeVerification(
        bool Verified,
        EcuModelId Model,
        int Expected,
        int Actual,
        string ActualDescription,
        string Message)
    {
        /// <summary>
        /// Actual is -1 for an unknown model or a failed read, so Mismatch is true only when a
        /// value was actually read and differs.
        /// </summary>
        public bool Mismatch => (!Verified) && Actual >= 0;
    }
}
