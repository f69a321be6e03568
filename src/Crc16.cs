using System;

namespace Emulator
{
    /// <summary>
    /// CRC-16 with the polynomial 0x8005, bit-reflected (0xA001), starting from 0.
    /// </summary>
    public static class Crc16
    {
        /// <summary>
        /// Returns the checksum of length bytes from start, low byte first.
        /// </summary>
        public static byte[] ComputeChecksum(byte[] bytes, int start, int length)
        {
            ushort crc = 0;
            for (int i = start; i < start + length; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return BitConverter.GetBytes(crc);
        }
    }
}
