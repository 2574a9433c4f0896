/*
 * Queries a serial sensor with the ASCII command "?" and reads back one semicolon-separated line
 * whose first field is an ID byte and whose remaining fields are float readings. ReadID and
 * ReadValues each call Tranceive on their own, so every public call is a separate exchange.
 * Tranceive opens the port, configures 9600 baud 8N1 with DTR and RTS, writes the command,
 * collects bytes until a line feed and closes the port again. Any failure along the way becomes
 * null rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.CO2Sensor
{
  /// <summary>
  /// ASCII protocol
  /// </summary>
  public class ArduinoCO2
  {
    #region Public

    public Type PortType { get; set; }

    public string PortAddress { get; set; }

    public ArduinoCO2(Type portType, string portAddress)
    {
      PortType = portType;
      PortAddress = portAddress;
    }

    public byte? ReadID()
    {
      string response = Tranceive("?", 500);
      if (response != null)
      {
        string[] data = response.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        if (data.Length > 0)
        {
          string sID = data[0];
          byte ID = 0;

          // A first field that is not a number in 0..255 fails TryParse, so a reply of "300;1.2"
          // yields null.
          if (byte.TryParse(sID, out ID))
            return ID;
        }
      }
      return null;
    }

    public float[] ReadValues()
    {
      string response = Tranceive("?", 500);
      if (response != null)
      {
        string[] data = response.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        // At least one value field must follow the ID; a reply of "5;" splits to a single entry
        // because empty entries are dropped, and gives null.
        if (data.Length > 1)
        {
          List<float> values = new List<float>();
          foreach (string sValue in data.Skip(1))
          {
            values.Add(StringHelper.TryParseFloatNaN(sValue));
          }
          return values.ToArray();
        }
      }
      return null;
    }

    #endregion Public

    #region Private

    private string Tranceive(string cmd, int timeout)
    {
      if (string.IsNullOrWhiteSpace(cmd))
        return null;
      if (!cmd.EndsWith("\r\n"))
        cmd += "\r\n";

      int portDescriptor = -1;
      try
      {
        if ((portDescriptor = Port.Open(PortType, PortAddress, 100)) > 0)
        {
          Port.Config(portDescriptor, string.Format("{0},n,8,1,DTR,RTS", 9600));

          byte[] outBytes = Encoding.UTF8.GetBytes(cmd);
          Port.Write(portDescriptor, outBytes);

          byte[] buf = new byte[1];
          using (var inStream = new System.IO.MemoryStream())
          {
            int n = 0;
            // Each Read waits up to timeout ms for one byte, so the total wait has no bound while
            // bytes keep arriving; a read returning zero or less before the LF ends the loop with
            // null.
            while ((n = Port.Read(portDescriptor, ref buf, timeout)) > 0)
            {
              inStream.Write(buf, 0, n);
              if (buf[0] == 10) // detect "LF" marker
              {
                // Read complete - no need to continue waiting for timeout
                return Encoding.UTF8.GetString(inStream.ToArray()).Trim();
              }
            }
          }
          return null;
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
