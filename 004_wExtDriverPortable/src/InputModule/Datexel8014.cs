/*
 * Reads and configures a four-channel temperature input module through the inherited Modbus
 * register calls, each of which opens the port for a single request. Identification, address and
 * name come from fixed input registers, and the channel types sit in registers 30..33. Every read
 * returns null when the exchange fails.
 */
using System.Text;
using wDevicePortable.PortDriver;
using wExtDriverPortable.Modbus;

namespace wExtDriverPortable.InputModule;

/// <summary>
/// Temperature-Measurement 4-Channel WKB-8014
/// </summary>
public class Datexel8014: ModbusTCPClient
{
    public Datexel8014(Type portType, string portAddress, byte modbusAddress = 0x01) 
        : base(portType, portAddress, "", modbusAddress)
    {
    }

    public bool Identify()
    {
        // A failed read gives a null name, so Identify returns false rather than throwing.
        return "8014".Equals(this.ReadName());
    }

    public byte? ReadAddress()
    {
        // The address is the low byte of register 6 on a little-endian host; the high byte is
        // dropped.
        ushort? regValue = this.ReadInputRegister(6);
        if (regValue.HasValue)
            return BitConverter.GetBytes(regValue.Value)[0];
        return null;
    }

    public string ReadName()
    {
        ushort[] registerData = this.ReadInputRegisters(3, 2);
        if (registerData != null)
        {
            // Registers 3 and 4 give four bytes, with each register's low byte first on a
            // little-endian host.
            byte[] nameBytes = registerData.SelectMany(w => (BitConverter.GetBytes(w))).ToArray();
            return Encoding.UTF8.GetString(nameBytes).Trim();
        }
        return null;
    }

    public byte[] ReadInputTypes()
    {
        ushort[] registerData = this.ReadInputRegisters(30, 4);
        if (registerData != null)
        {
            return registerData.Select(type => (byte)type).ToArray();
        }
        return null;
    }

    public bool WriteInputTypes(byte[] inputTypes)
    {
        // 30: CH1; 31: CH2; 32: CH3; 33: CH4
        // 0x00: Type-RTD; 0x01: Type-J; 0x02: Type-K; 0x03: Type-T; 0x04: Type-E; 0x05: Type-R; 0x06: Type-S; 0x08: Type-0 ~ +64mV; 0x09: Type-16 bit
        bool ok = this.PresetSingleRegister(30, inputTypes[0]);
        // Every write is attempted even after a failure, because &= and the final call placed
        // before && always evaluate; inputTypes needs at least four entries.
        ok &= this.PresetSingleRegister(31, inputTypes[1]);
        ok &= this.PresetSingleRegister(32, inputTypes[2]);
        return this.PresetSingleRegister(33, inputTypes[3]) && ok;
    }

    public bool[] ReadInputBreakStates()
    {
        ushort? regValue = this.ReadInputRegister(49);
        if (regValue.HasValue)
        {
            byte breakByte = BitConverter.GetBytes(regValue.Value)[0];
            // Bits 0..3 of the low byte become the flags for channels 1..4, so 0x05 gives true,
            // false, true, false.
            return Enumerable.Range(0, 8).Select(ls => ((breakByte & (1 << ls)) != 0)).ToArray().Where( (x,i) => i < 4).ToArray();
        }
        return null;
    }

    /// <summary>
    /// Read Regsiter 40..43 in °C/10 (300 = 30°C) 
    /// </summary>
    /// <returns>float array pf the 4 register temperature values in °C</returns>
    public float[] ReadInputs()
    {
        ushort[] registerData = this.ReadInputRegisters(40, 4);
        if (registerData != null)
        {
            // The Int16 cast makes raw values above 0x7FFF negative: 0xFF38 becomes -200 and so
            // -20.0 °C.
            return registerData.Select(w => (Int16)w / 10.0f).ToArray();
        }
        return null;
    }
}
