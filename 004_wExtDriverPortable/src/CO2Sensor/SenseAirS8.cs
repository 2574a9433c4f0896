/*
 * Reads CO2 from a Modbus RTU sensor through the ModbusRTUClient base at 9600 8N1, using unit
 * address 254 unless another is given, and returns input register 3 as a float.
 */
using System;
using wDevicePortable.PortDriver;
using wExtDriverPortable.Modbus;

namespace wExtDriverPortable.CO2Sensor
{
  /// <summary>
  /// SenseAirS8 CO2 sensor
  /// Serial binary protocol (modbus RTU)
  /// </summary>
  public class SenseAirS8 : ModbusRTUClient
  {
    public SenseAirS8(Type portType, string portAddress, byte modbusAddress = 254) : base(portType, portAddress, "9600,n,8,1", modbusAddress)
    {
    }

    public float? ReadCO2()
    {
      var response = ReadInputRegister(3);
      if (response.HasValue)
      {
        var co2 = response.Value;
        return (float)co2;
      }
      return null;
    }
  }
}
