/*
 * Reads six sensor channels from a Modbus TCP detector in a single request of 24 input registers
 * and maps each block of four registers onto one SensorData entry. Each channel's block is laid
 * out as type, unit, then a 32-bit measurement split across a high and a low register.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace wExtDriverPortable.ContaminationDetector
{
  /// <summary>
  /// Driver for the ALMO6 contamination detector.
  /// It uses ModbusTCP.
  /// </summary>
  public class ALMO6 : Modbus.ModbusTCPClient
  {
    public ALMO6(Type portType, string portAddress, byte modbusAddress = 1) : base(portType, portAddress, "", modbusAddress)
    {
    }

    public class Almo6Response
    {
      public List<SensorData> Sensors { get; set; } = new List<SensorData>();

      public Almo6Response()
      {
        // Six entries are created up front so ParseAlmo6Response can assign through Sensors[i]
        // without adding items.
        Sensors = Enumerable.Range(0, 6).Select(_ => new SensorData()).ToList();
      }
    }

    public class SensorData
    {
      public SensorType Type { get; set; }

      public SensorUnit Unit { get; set; }

      public int MeasurementValue { get; set; }
    }

    public Almo6Response ReadSensors()
    {
      var response = ReadInputRegisters(0, 24);
      if (response != null)
        return ParseAlmo6Response(response);
      return null;
    }
    private Almo6Response ParseAlmo6Response(ushort[] response)
    {
      Almo6Response result = new Almo6Response();
      for (int i = 0; i < 6; i++)
      {
        // Channel i starts at register i*4, so channel 2 uses registers 8 to 11.
        int offset = i * 4;
        // A register value with no named member still casts, leaving an unnamed enum value.
        result.Sensors[i].Type = (SensorType)response[offset];
        result.Sensors[i].Unit = (SensorUnit)response[offset + 1];
        var high = response[offset + 2];
        var low = response[offset + 3];
        // The high word fills the upper 16 bits, e.g. high 1 and low 2 give 65536 + 2 = 65538.
        result.Sensors[i].MeasurementValue = ((int)high<<16) + (int)low;
      }

      return result;
    }

    public enum SensorType
    {
      None = 0,
      Graetz18550 = 1,
      Graetz18550C = 2,
      Graetz18509 = 3,
      Graetz18529 = 4,
      Graetz18545 = 5,
      Graetz70019A = 16
    }

    public enum SensorUnit
    {
      None = 0,
      CPS = 1, //Counts / second
      NSvPerHour = 2, // nano Sievert / hour
      USvPerHour = 3, // micro Sievert / hour
      C = 4, K = 5 // read by the converter (MeasureDeviceAlmo6), which scales K by 1000
    }

  }
}
