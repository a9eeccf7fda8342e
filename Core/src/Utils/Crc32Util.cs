/*
 * Computes the standard reflected CRC-32 (polynomial 0xEDB88320, initial and final XOR 0xFFFFFFFF)
 * bit by bit without a table; empty input gives 0.
 */
namespace Core.Utils;

public static class Crc32Util
{
    public static uint Calculate(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc = crc ^ b;
            for (int i = 0; i < 8; i++)
            {
                if ((crc & 1) != 0)
                    crc = (crc >> 1) ^ 0xEDB88320;
                else
                    crc >>= 1;
            }
        }
        return crc ^ 0xFFFFFFFF;
    }
}
