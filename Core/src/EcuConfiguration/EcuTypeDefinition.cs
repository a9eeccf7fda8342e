/*
 * Contract for describing one ECU family: the firmware model id and serial prefix that identify
 * it, a chunk size, the entitlements it supports each mapped to an int, and the text and logo the
 * UI shows.
 */
using Core.Firmware;
using static Core.Models.EcuEntitlements;

namespace Core.EcuConfiguration
{
    public interface EcuTypeDefinition
    {
        string TypeName { get; }
        string SerialNumberPrefix { get; }
        string DefaultBoardRevision { get; }
        EcuModelId ModelId { get; }
        int? EngineTypeValue { get; }
        string? EngineTypeEnumName { get; }
        int ChunkSize { get; }
        IReadOnlyDictionary<Entitlement, int> SupportedEntitlements { get; }
        List<string> UiHeaders { get; }
        List<string> EntitlementHeaderKeys { get; }
        string LogoResourcePath { get; }
    }
}
