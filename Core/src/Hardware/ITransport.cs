/*
 * Byte stream over a port: reads and writes take a buffer with offset and count, and BytesToRead
 * tells how much is waiting.
 */
namespace Core.Hardware
{
    public interface ITransport
    {
        bool IsOpen { get; }
        string PortName { get; }
        int BytesToRead { get; }

        void Write(byte[] buffer, int offset, int count);
        int Read(byte[] buffer, int offset, int count);
        void DiscardInBuffer();
        void DiscardOutBuffer();
    }
}
