using wDevicePortable.PortDriver;
using wExtDriverPortable.Modbus;

namespace wExtDriverPortable.InputModule;

/// <summary>
/// Red Lion Temperature Controller 16-Channel Modbus TCP112-X
/// </summary>
public class RedLion16TC: ModbusTCPClient
{
    public RedLion16TC(Type portType, string portAddress, byte modbusAddress = 0x01) 
        : base(portType, portAddress, "", modbusAddress)
    {
    }

    /// <summary>
    /// Read Regsiter 0..19 in °C/10 (300 = 30°C) 
    /// </summary>
    /// <returns>float array pf the 16 register temperature values in °C</returns>
    public float[] ReadInputs()
    {
        // Reads 20 registers, so the result has 20 entries, each scaled by a tenth. For example,
        // 300 gives 30.0 and 0xFF9C gives -10.0.
        ushort[] registerData = this.ReadInputRegisters(0, 20);
        if (registerData != null)
        {
            return registerData.Select(w => (Int16)w / 10.0f).ToArray();
        }
        return null;
    }
}
