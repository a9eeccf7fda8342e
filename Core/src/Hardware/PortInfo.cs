/*
 * Holds a port's name and connection type plus two scan flags that start false and that callers
 * set later.
 */
using System;

namespace Core.Hardware;

public class PortInfo
{
    public string PortName { get; }
    public ConnectionType Type { get; }
    public bool HasBeenScanned { get; set; }
    public bool IsConfirmedEcu { get; set; }

    public PortInfo(string portName, ConnectionType type)
    {
        PortName = portName;
        Type = type;
        HasBeenScanned = false;
        IsConfirmedEcu = false;
    }
}
