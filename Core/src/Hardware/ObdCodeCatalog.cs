namespace Core.Hardware;

/// <summary>
/// Readable names for the last error code in the output-channel block.
/// </summary>
public static class ObdCodeCatalog
{
    public static string Describe(ushort code) => code switch
    {
        0 => "none",
        6027 => "CUSTOM_UNEXPECTED_ENGINE_TYPE (6027)",
        _ => $"P{code:D4}"
    };
}
