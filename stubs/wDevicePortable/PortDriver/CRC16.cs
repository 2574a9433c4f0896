// Stand-in for the maker's CRC helper: the CRC-16 that Modbus RTU frames carry
// (reflected polynomial 0xA001, start value 0xFFFF; low byte is sent first).
namespace wDevicePortable.PortDriver
{
    public static class CRC16
    {
        public static ushort CalcCRC16(byte[] data) => CalcCRC16(data, 0, data.Length);

        public static ushort CalcCRC16(byte[] data, int offset, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }
}
