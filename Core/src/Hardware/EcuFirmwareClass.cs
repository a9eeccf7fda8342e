/*
 * Classifies the firmware an ECU runs; None is the zero default.
 */
namespace Core.Hardware
{
    public enum EcuFirmwareClass
    {
        None,
        Cyvivan,
        Factory
    }
}
