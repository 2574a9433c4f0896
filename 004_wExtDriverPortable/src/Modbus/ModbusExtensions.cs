namespace wExtDriverPortable.Modbus;

public static class ModbusWordExtensions
{
    /// <summary>
    /// The two bytes of a register in Modbus order, high byte first: 0x4142 gives { 0x41, 0x42 } ("AB").
    /// </summary>
    public static byte[] GetModbusBytes(this ushort word)
    {
        return new byte[] { (byte)(word >> 8), (byte)word };
    }
}
