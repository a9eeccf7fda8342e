/*
 * Maps ECU model ids to type names and back through two tables built once from EcuTypeCatalog at
 * type initialization, leaving out entries whose ModelId is Unknown. A name that does not match
 * exactly falls back to case-insensitive substring matching, and each failed lookup logs a warning
 * and returns an Unknown value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.EcuConfiguration;
using Core.Utils;

namespace Core.Firmware;

public static class EcuModelRegistry
{
    // Auto-built from the ECU type catalog (see EcuConfiguration/EcuTypeCatalog.cs)
    // so adding a new ECU family is just dropping in a .cs class, no central edit.
    // Anything catalog-registered but without a ModelId is skipped.
    private static readonly Dictionary<EcuModelId, string> _idToString = EcuTypeCatalog.All
        .Where(m => m.ModelId != EcuModelId.Unknown)
        .ToDictionary(m => m.ModelId, m => m.TypeName);

    /// <summary>
    /// Two catalog types whose TypeName differs only in case, or that share a ModelId in the table
    /// above, make ToDictionary throw during initialization.
    /// </summary>
    private static readonly Dictionary<string, EcuModelId> _stringToId = EcuTypeCatalog.All
        .Where(m => m.ModelId != EcuModelId.Unknown)
        .ToDictionary(m => m.TypeName, m => m.ModelId, StringComparer.OrdinalIgnoreCase);

    public static EcuModelId GetIdByName(string name)
    {
        if (_stringToId.TryGetValue(name, out var id))
            return id;

        // Fallback keeps each registered name contained in the input, so "X3MG1 rev C" resolves to
        // X3MG1; a null name throws from TryGetValue above.
        var matches = _stringToId
            .Where(kvp => name.Contains(kvp.Key, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (matches.Count == 1)
            return matches[0].Value;

        if (matches.Count > 1)
            AppLogger.Warning($"Ambiguous EcuModelId for '{name}' (matches: {string.Join(", ", matches.Select(m => m.Key))}); returning Unknown.", method: "GetIdByName");
        else
            AppLogger.Warning($"Could not resolve EcuModelId for '{name}'. Returning Unknown.", method: "GetIdByName");

        return EcuModelId.Unknown;
    }

    public static string GetNameById(EcuModelId id)
    {
        var result = _idToString.TryGetValue(id, out var name) ? name : "Unknown";
        if (result == "Unknown")
            AppLogger.Warning($"EcuModelId '{id}' is not mapped to a known string name.", method: "GetNameById");
        return result;
    }
}
