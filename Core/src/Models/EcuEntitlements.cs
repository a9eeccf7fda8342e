using Core.EcuConfiguration;

namespace Core.Models;

/// <summary>
/// The entitlements an ECU can carry and their spreadsheet column headers. Which ones a type offers,
/// and the bit each one takes in that type's page-0 bitmap, is its SupportedEntitlements table.
/// </summary>
public static class EcuEntitlements
{
    public enum Entitlement
    {
        LaunchControl,
        MapControl,
        InjectorControl,
        FlexFuelControl,
        StagedInjection,
        AfrOnDash,
        DessBypass
    }

    public static string GetDisplayName(Entitlement entitlement) => entitlement switch
    {
        Entitlement.LaunchControl => "Launch Control",
        Entitlement.MapControl => "Map Control",
        Entitlement.InjectorControl => "Injector Control",
        Entitlement.FlexFuelControl => "Flex Fuel Control",
        Entitlement.StagedInjection => "Staged Injection",
        Entitlement.AfrOnDash => "AFR on Dash",
        Entitlement.DessBypass => "DESS Bypass",
        _ => entitlement.ToString()
    };

    /// <summary>
    /// The entitlements of the catalog type named ecuType (ignoring case); none for an unknown type.
    /// </summary>
    public static IEnumerable<Entitlement> GetApplicableEntitlementsForEcuType(string ecuType)
        => FindType(ecuType)?.SupportedEntitlements.Keys ?? Enumerable.Empty<Entitlement>();

    /// <summary>
    /// The entitlement's bit in the page-0 bitmap of that type, or null where the type doesn't
    /// offer it.
    /// </summary>
    public static int? GetProtocolId(string ecuType, Entitlement entitlement)
        => FindType(ecuType) is { } type && type.SupportedEntitlements.TryGetValue(entitlement, out int bit)
            ? bit
            : null;

    private static EcuTypeDefinition? FindType(string ecuType)
        => EcuTypeCatalog.All.FirstOrDefault(t => t.TypeName.Equals(ecuType, StringComparison.OrdinalIgnoreCase));
}
