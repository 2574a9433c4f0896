/*
 * Reads a CO2 value over a binary serial exchange. ReadMeasurement passes a fixed four-byte
 * request to Tranceive, which opens the port, configures 9600 8N1, writes, reads one reply block
 * and closes the port.
 */
using System;
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.CO2Sensor
{
  /// <summary>
  /// CM1106 CO2 sensor
  /// Serial binary protocol (8 byte responses with check sum)
  /// </summary>
  public class CM1106
  {
    #region Public

    public Type PortType { get; set; }

    public string PortAddress { get; set; }

    public CM1106(Type portType, string portAddress)
    {
      PortType = portType;
      PortAddress = portAddress;
    }

    public ushort? ReadMeasurement()
    {
      byte[] cmd = new byte[] { 0x11, 0x01, 0x01, 0xED };
      byte[] response = Tranceive(cmd, 8, 1000);

      if (response != null)
      {
        // The reading is big-endian in reply bytes 3 and 4, e.g. 0x01 and 0x90 give 256 + 144 =
        // 400.
        var co2 = Convert.ToUInt16((response[3] * 256) + response[4]);
        return co2;
      }
      return null;
    }

    #endregion Public

    #region Private

    private byte[] Tranceive(byte[] cmd, int readCount, int timeout)
    {
      int portDescriptor = -1;
      try
      {
        if ((portDescriptor = Port.Open(PortType, PortAddress, 100)) > 0)
        {
          Port.Config(portDescriptor, string.Format("{0},n,8,1", 9600));

          Port.Write(portDescriptor, cmd);

          byte[] buf = new byte[readCount];
          int result = Port.Read(portDescriptor, ref buf, timeout);

          // Only a reply of exactly readCount bytes from a single Read is accepted; a shorter read
          // returns null.
          if (result == buf.Length)
            return buf;
        }
        return null;
      }
      catch
      {
        return null;
      }
      finally
      {
        if (portDescriptor > 0)
          Port.Close(portDescriptor);
      }
    }
    #endregion Private
  }
}
