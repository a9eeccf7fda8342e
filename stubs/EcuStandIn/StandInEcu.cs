// Stands in for the ECU hardware (an X3MG1 or ProR board): it answers, on the master side of a
// pseudo-terminal, what Core's EcuPortScanner and EcuProtocolHandler send, with the state of one ECU.
// It is a plain device stand-in, not the ECU firmware; its purchase check never passes.
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using Core.EcuConfiguration;
using Core.Hardware;
using Core.Utils;

namespace EcuStandIn;

public sealed class StandInEcu : IDisposable
{
    private const byte Ok = 0x00;
    private const byte OutOfRange = 0x84;
    private const byte Refused = 0x01;
    private static readonly byte[] BootloaderProbe = { 0x02, 0xFF, 0x00 };
    private static readonly byte[] BootloaderAnswer = { 0x08, 0xFF, (byte)'E', (byte)'C', (byte)'U', (byte)'_', (byte)'B', (byte)'L' };

    private readonly string _identifier;
    private readonly List<byte> _input = new();
    private readonly byte[] _outputChannels = new byte[160];
    private bool _inBootloader;
    private ushort? _lockNumber;
    private int _master = -1;
    private int _slave = -1;
    private Thread? _thread;
    private volatile bool _stopped;

    public string Serial { get; private set; }
    /// <summary>Starts as a pattern whose first two bytes read as engine_type 0, an unprovisioned board.</summary>
    public byte[] Calibration { get; } = new byte[2500];
    /// <summary>The page-0 entitlement bitmap; it stays 0, since no purchase passes here.</summary>
    public uint EntitlementBitmap { get; }

    public StandInEcu(string ecuType = "X3MG1", bool factoryFirmware = false)
    {
        var type = EcuTypeCatalog.All.Single(t => t.TypeName.Equals(ecuType, StringComparison.OrdinalIgnoreCase));
        _identifier = factoryFirmware
            ? $"{EcuProtocolHandler.FACTORY_FIRMWARE_KEYWORD} v2024.05.01 f407"
            : $"{EcuProtocolHandler.FIRMWARE_KEYWORD}_{type.TypeName}_v1.2.9_2_a1b2c3d";
        Serial = type.SerialNumberPrefix + "A000000000042";
        for (int i = 0; i < Calibration.Length; i++) Calibration[i] = (byte)(i * 31);
        BinaryPrimitives.WriteUInt32LittleEndian(_outputChannels,
            (uint)(EcuStatusFlags.SdPresent | EcuStatusFlags.MainRelayOn | EcuStatusFlags.UsbConnected));
    }

    /// <summary>
    /// Opens a pseudo-terminal, answers on its master side until disposed, and returns the path of
    /// its slave side, which a SerialPort opens like any serial port.
    /// </summary>
    public string Start()
    {
        var name = new byte[256];
        if (openpty(out _master, out _slave, name, IntPtr.Zero, IntPtr.Zero) != 0)
            throw new IOException($"openpty failed (errno {Marshal.GetLastPInvokeError()}).");

        // Raw mode, so the line discipline neither echoes nor rewrites the binary protocol.
        var termios = new byte[256];
        tcgetattr(_slave, termios);
        cfmakeraw(termios);
        tcsetattr(_slave, 0, termios);

        _thread = new Thread(Serve) { IsBackground = true, Name = "ECU stand-in" };
        _thread.Start();
        return Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
    }

    public void Dispose()
    {
        _stopped = true;
        _thread?.Join();
        if (_master >= 0) close(_master);
        if (_slave >= 0) close(_slave);
    }

    private void Serve()
    {
        var buffer = new byte[4096];
        var poll = new PollFd { Fd = _master, Events = 1 }; // POLLIN
        while (!_stopped)
        {
            if (Poll(ref poll, 1, 50) <= 0) continue;
            int read = (int)Read(_master, buffer, buffer.Length);
            if (read <= 0) continue;
            _input.AddRange(buffer.Take(read));
            while (TryAnswer()) { }
        }
    }

    /// <summary>Answers the first whole request in the input; false while it is incomplete.</summary>
    private bool TryAnswer()
    {
        if (_input.Count == 0) return false;

        byte first = _input[0];
        if (first is (byte)'S' or (byte)'X' or (byte)'Y')
        {
            _input.RemoveAt(0);
            if (!_inBootloader)
                Send(first switch
                {
                    (byte)'S' => Encoding.ASCII.GetBytes(_identifier),
                    (byte)'X' => Encoding.ASCII.GetBytes(Serial),
                    _ => BitConverter.GetBytes((uint)Calibration.Length),
                });
            return true;
        }

        int probe = 0;
        while (probe < BootloaderProbe.Length && probe < _input.Count && _input[probe] == BootloaderProbe[probe]) probe++;
        if (probe == BootloaderProbe.Length)
        {
            _input.RemoveRange(0, probe);
            if (_inBootloader) Send(BootloaderAnswer);
            return true;
        }
        if (probe == _input.Count || _input.Count < 2) return false;

        // Framed request: big-endian length, payload, big-endian CRC-32 of the payload.
        int length = (_input[0] << 8) | _input[1];
        if (_input.Count < 2 + length + 4) return false;
        byte[] payload = _input.GetRange(2, length).ToArray();
        uint crc = BinaryPrimitives.ReadUInt32BigEndian(_input.GetRange(2 + length, 4).ToArray());
        _input.RemoveRange(0, 2 + length + 4);

        byte[]? answer = crc == Crc32Util.Calculate(payload) && length > 0 ? Answer(payload) : null;
        if (answer != null)
        {
            var frame = new byte[2 + answer.Length + 4];
            BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)answer.Length);
            answer.CopyTo(frame, 2);
            BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(2 + answer.Length), Crc32Util.Calculate(answer));
            Send(frame);
        }
        return true;
    }

    private byte[]? Answer(byte[] payload)
    {
        // The bootloader knows only the probe and the reboot back to the application.
        if (_inBootloader)
            return payload[0] == (byte)'E' && Encoding.ASCII.GetString(payload, 1, payload.Length - 1) == "reboot" ? Console("reboot") : null;

        int offset = payload.Length >= 5 ? BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(1)) : 0;
        int size = payload.Length >= 5 ? BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(3)) : 0;
        switch (payload[0])
        {
            case (byte)'R':
                return offset + size > Calibration.Length ? new[] { OutOfRange } : [Ok, .. Calibration.AsSpan(offset, size)];
            case (byte)'O':
                return offset >= _outputChannels.Length
                    ? new[] { OutOfRange }
                    : [Ok, .. _outputChannels.AsSpan(offset, Math.Min(size, _outputChannels.Length - offset))];
            case 0x43:
                if (offset + size > Calibration.Length || payload.Length != 5 + size) return new[] { OutOfRange };
                payload.AsSpan(5).CopyTo(Calibration.AsSpan(offset));
                return new[] { Ok };
            case 0x42:
                return new[] { Ok };
            case (byte)'E':
                return Console(Encoding.ASCII.GetString(payload, 1, payload.Length - 1));
            case EcuProtocolHandler.TS_ENTITLEMENT_COMMAND_BYTE when payload.Length >= 2:
                return payload[1] switch
                {
                    EcuProtocolHandler.ENTITLEMENT_CONTROL_CHECK_HASH => [Ok, .. BitConverter.GetBytes(EntitlementBitmap)],
                    // Unlocking and setting entitlements are a purchase check this stand-in never passes.
                    EcuProtocolHandler.ENTITLEMENT_CONTROL_LOCK_CONTROL => new[] { Ok, (byte)EntitlementStatus.IncorrectPassword },
                    _ => new[] { Ok, (byte)EntitlementStatus.SecurityLocked },
                };
            default:
                return null;
        }
    }

    private byte[] Console(string line)
    {
        switch (line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            case ["set", "engine_type", var value] when ushort.TryParse(value, out var engineType):
                BinaryPrimitives.WriteUInt16LittleEndian(Calibration, engineType);
                break;
            case ["set", _, _]:
                break;
            case ["write_serial", var serial]:
                Serial = serial;
                break;
            case ["lock_calibration", var value] when ushort.TryParse(value, out var number):
                _lockNumber = number;
                break;
            case ["unlock", var value] when ushort.TryParse(value, out var number) && number == _lockNumber:
                _lockNumber = null;
                break;
            case ["reboot_openblt"]:
                _inBootloader = true;
                break;
            case ["reboot"]:
                _inBootloader = false;
                break;
            default:
                return new[] { Refused };
        }
        return new[] { Ok };
    }

    private void Send(byte[] data)
    {
        for (int sent = 0; sent < data.Length;)
        {
            int written = (int)Write(_master, data[sent..], data.Length - sent);
            if (written <= 0) return;
            sent += written;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int Fd;
        public short Events;
        public short Revents;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int openpty(out int master, out int slave, byte[] name, IntPtr termios, IntPtr winsize);

    [DllImport("libc")]
    private static extern int tcgetattr(int fd, byte[] termios);

    [DllImport("libc")]
    private static extern void cfmakeraw(byte[] termios);

    [DllImport("libc")]
    private static extern int tcsetattr(int fd, int optionalActions, byte[] termios);

    [DllImport("libc", EntryPoint = "poll")]
    private static extern int Poll(ref PollFd fds, nuint count, int timeoutMs);

    [DllImport("libc", EntryPoint = "read")]
    private static extern nint Read(int fd, byte[] buffer, nint count);

    [DllImport("libc", EntryPoint = "write")]
    private static extern nint Write(int fd, byte[] buffer, nint count);

    [DllImport("libc")]
    private static extern int close(int fd);
}
