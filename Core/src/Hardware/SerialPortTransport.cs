/*
 * Exposes a SerialPort through ITransport by forwarding each member straight to the wrapped port;
 * the port is passed in and is never opened, closed or disposed here.
 */
using System.IO.Ports;
using Core.Hardware;

namespace Core.Hardware;

public sealed class SerialPortTransport : ITransport
{
    private readonly SerialPort _port;

    public SerialPortTransport(SerialPort port)
    {
        _port = port;
    }

    public bool IsOpen => _port.IsOpen;
    public string PortName => _port.PortName;
    public int BytesToRead => _port.BytesToRead;

    public void Write(byte[] buffer, int offset, int count) => _port.Write(buffer, offset, count);
    public int Read(byte[] buffer, int offset, int count) => _port.Read(buffer, offset, count);
    public void DiscardInBuffer() => _port.DiscardInBuffer();
    public void DiscardOutBuffer() => _port.DiscardOutBuffer();
}
