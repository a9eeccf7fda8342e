/*
 * How a device link is made, with Unknown as the zero default.
 */
namespace Core.Hardware
{
    public enum ConnectionType
    {
        Unknown = 0,
        USB = 1,
        Bluetooth = 2
    }
}
