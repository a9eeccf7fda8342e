/*
 * One-byte result codes for entitlement requests, with CommunicationError set apart at 255.
 */
namespace Core.Hardware
{
    public enum EntitlementStatus : byte
    {
        Success = 0,
        InvalidLength = 1,
        SecurityLocked = 2,
        IncorrectPassword = 3,
        OutOfRange = 4,
        CommunicationError = 255
    }
}
