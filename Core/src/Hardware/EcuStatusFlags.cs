/*
 * ECU runtime status packed into one 32-bit unsigned value, one bit per flag, so several flags can
 * be set at once and each is tested with HasFlag or a bitwise AND.
 */
namespace Core.Hardware
{
    /// <summary>
    /// ECU runtime status flags.
    /// </summary>
    [Flags]
    public enum EcuStatusFlags : uint
    {
        /// <summary>
        /// Bits 30 and 31 have no name; a raw value with them set still casts to this type.
        /// Example: a raw value of 0x21 sets bits 0 and 5, which reads as SdPresent and O2HeaterOn.
        /// </summary>
        None               = 0,
        SdPresent          = 1u << 0,   // micro SD card detected
        SdLogging          = 1u << 1,   // logging to SD card
        TriggerScopeReady  = 1u << 2,
        AntilagTriggered   = 1u << 3,
        FanOn              = 1u << 4,   // primary cooling fan
        O2HeaterOn         = 1u << 5,   // O2 sensor heater
        CheckEngine        = 1u << 6,
        NeedBurn           = 1u << 7,
        SdMsd              = 1u << 8,   // SD in USB mass-storage mode
        Fan2On             = 1u << 9,
        ToothLogReady      = 1u << 10,
        TpsError           = 1u << 11,
        CltError           = 1u << 12,
        MapError           = 1u << 13,
        IatError           = 1u << 14,
        TriggerError       = 1u << 15,
        CriticalError      = 1u << 16,
        WarnNow            = 1u << 17,
        PedalError         = 1u << 18,
        KnockChipOk        = 1u << 19,
        LaunchTriggered    = 1u << 20,
        Tps2Error          = 1u << 21,
        InjectorFault      = 1u << 22,
        IgnitionFault      = 1u << 23,
        MainRelayOn        = 1u << 24,
        UsbConnected       = 1u << 25,
        DfcoActive         = 1u << 26,
        SdActiveWrite      = 1u << 27,
        SdActiveRead       = 1u << 28,
        MapValid           = 1u << 29,
    }
}
