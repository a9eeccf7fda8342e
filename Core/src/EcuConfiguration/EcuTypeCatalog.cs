using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Core.EcuConfiguration;

/// <summary>
/// Auto-discovered catalog of every <see cref="EcuTypeDefinition"/> shipped with
/// the assembly. Any non-abstract subclass of BaseEcuType is picked up
/// with zero registration code — drop a new file in EcuConfiguration/ and the rest of the
/// system (UI dropdowns, entitlement tables, firmware tooling) sees it immediately.
/// </summary>
public static class EcuTypeCatalog
{
    // Reflection sweep over the executing assembly: enumerate concrete subclasses,
    // instantiate each (definitions are stateless singletons by convention), and
    // order by display name for stable UI/debug output. Cached once at type init —
    // the type set cannot change at runtime.
    private static IReadOnlyList<EcuTypeDefinition> Discover()
        => (from t in typeof(BaseEcuType).Assembly.GetTypes()
            where t.IsSubclassOf(typeof(BaseEcuType)) && !t.IsAbstract
            select (EcuTypeDefinition)Activator.CreateInstance(t)!)
           .OrderBy(m => m.TypeName, StringComparer.OrdinalIgnoreCase)
           .ToList();

    /// <summary>
    /// Built once in the static initialiser. An exception here surfaces as
    /// TypeInitializationException on first use.
    /// </summary>
    private static readonly IReadOnlyList<EcuTypeDefinition> _all = Discover();

    /// <summary>Every known ECU type, ordered by display name.</summary>
    public static IReadOnlyList<EcuTypeDefinition> All => _all;
}
