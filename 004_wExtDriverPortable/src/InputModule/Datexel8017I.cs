/*
 * Reads an eight-channel current input module through the inherited Modbus register calls. Name
 * and address come from fixed input registers, break flags from register 35 and currents from
 * registers 40..47, and each read returns null on failure.
 */
using System.Text;
using wDevicePortable.PortDriver;
using wExtDriverPortable.Modbus;

namespace wExtDriverPortable.InputModule;

/// <summary>
/// Current-Measurement 8-Channel WKB-8017(I)
/// </summary>
public class Datexel8017I: ModbusTCPClient
{
    public Datexel8017I(Type portType, string portAddress, byte modbusAddress = 0x01) 
        : base(portType, portAddress, "", modbusAddress)
    {
    }

    public bool Identify()
    {
        // The voltage variant matches the same name, so this check cannot tell the two apart.
        return "8017".Equals(this.ReadName());
    }

    public byte? ReadAddress()
    {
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
            byte[] nameBytes = registerData.SelectMany(w => (BitConverter.GetBytes(w))).ToArray();
            return Encoding.UTF8.GetString(nameBytes).Trim();
        }
        return null;
    }

    public bool[] ReadInputBreakStates()
    {
        ushort? regValue = this.ReadInputRegister(35);
        if (regValue.HasValue)
        {
            byte breakByte = BitConverter.GetBytes(regValue.Value)[0];
            // Bit n of the low byte of register 35 becomes element n, so 0x81 marks the first and
            // last channels.
            return Enumerable.Range(0, 8).Select(ls => ((breakByte & (1 << ls)) != 0)).ToArray();
        }
        return null;
    }

    /// <summary>
    /// Read Regsiter 40..47 in mA/1000 (4000 = 4mA) 
    /// </summary>
    /// <returns>float array pf the 8 register current values in mA</returns>
    public float[] ReadInputs()
    {
        ushort[] registerData = this.ReadInputRegisters(40, 8);
        if (registerData != null)
        {
            // Raw values above 0x7FFF turn negative through the Int16 cast, so 0xFFFF gives -0.001
            // mA.
            return registerData.Select(w => (Int16)w / 1000.0f).ToArray();
        }
        return null;
    }
}
