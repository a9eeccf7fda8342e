using System.Collections.Generic;
using Core.Firmware;
using static Core.Models.EcuEntitlements;

namespace Core.EcuConfiguration;

public class ProREcuType : BaseEcuType
{
    // ProR uses the same 1024-byte chunk size as X3MG1.

    // Defining these properties tells the rest of the software whether a given variable
    // applies to ProR or X3MG1.
    public override string TypeName => "ProR";
    public override string SerialNumberPrefix => "PR1";
    public override EcuModelId ModelId => EcuModelId.ProR;

    public override int ChunkSize => 1024;
    public override string DefaultBoardRevision => "B";

    public override int? EngineTypeValue => 9; // 9 is Polaris RZR entry        
    public override string? EngineTypeEnumName => "POLARIS_RZR";

    // The entitlements supported by the ProR ECU
    public override IReadOnlyDictionary<Entitlement, int> SupportedEntitlements => new Dictionary<Entitlement, int>
    {
        { Entitlement.LaunchControl,    0 },
        { Entitlement.MapControl,       1 },
        { Entitlement.InjectorControl,  2 },
        { Entitlement.FlexFuelControl,  3 },
        { Entitlement.StagedInjection,  4 },
        { Entitlement.AfrOnDash,        5 }
    };
}
