using System.Collections.Generic;
using Core.Firmware;
using static Core.Models.EcuEntitlements;

namespace Core.EcuConfiguration;

public class X3mg1EcuType : BaseEcuType
{
    // X3MG1 (Maverick X3) reads its calibration in 1024-byte chunks.
    // The base-type default already returns this value; declaring it explicitly
    // here keeps the per-ECU contract obvious from a single file and gives the
    // X3 a clean place to diverge if it ever needs its own chunk size.
    public override int ChunkSize => 1024;

    // Defining these properties tells the rest of the software whether a given variable 
    // applies to ProR or X3MG1.
    public override string TypeName => "X3MG1";
    public override string SerialNumberPrefix => "MG1";
    public override EcuModelId ModelId => EcuModelId.X3MG1;
    public override int? EngineTypeValue => 54; // 54 is MX3 entry
    public override string? EngineTypeEnumName => "MAVERICK_X3";

    public override string DefaultBoardRevision => "C";

    // The specific entitlement IDs and their corresponding spreadsheet column positions
    public override IReadOnlyDictionary<Entitlement, int> SupportedEntitlements => new Dictionary<Entitlement, int>
    {
        { Entitlement.LaunchControl,   0 },
        { Entitlement.DessBypass,     1 },
        { Entitlement.AfrOnDash,        2 },
        { Entitlement.MapControl,      3 },
        { Entitlement.InjectorControl, 4 },
        { Entitlement.FlexFuelControl, 5 },
        { Entitlement.StagedInjection, 6 }
    };
}
