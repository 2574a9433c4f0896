/*
 * Talks to a pressure sensor with ASCII frames. Tranceive builds each frame from '$', the
 * two-digit Address, a command and an optional parameter, then adds a two-hex-digit XOR checksum
 * and a carriage return. It opens and closes the port for every request. Public methods parse the
 * reply payload and return null or false when no reply with a matching checksum arrives.
 */
using System;
using System.Text;
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.PressureSensor
{
  public class BF2
  {
    /// <summary>
    /// TCP: 9600,n,8,1
    /// </summary>
    public Type PortType { get; set; }
    public string PortAddress { get; set; }

    public byte Address { get; set; }

    public BF2(Type portType, string portAddress, byte address = 0)
    {
      // For TCP port types, an address without a colon gets port 2101 appended; an address that
      // already names a port is kept as is.
      if (portType.Name.Contains("TCP") && portAddress.IndexOf(":") == -1)
      {
        portAddress= $"{portAddress}:2101";
      }
      PortType = portType;
      PortAddress = portAddress;
      Address = address;
    }

    #region Command interface

    public bool Identify()
    {
      return ReadSerial() != null;
    }

    public byte? ReadAddress()
    {
      var answer = Tranceive("AD");
      if (answer != null)
        return answer.Address;
      else
        return null;
    }

    public uint? ReadSerial()
    {
      var answer = Tranceive("ID");
      if (answer != null)
        return uint.Parse(answer.Answer);
      else
        return null;
    }

    public float? ReadPressure()
    {
      var answer = Tranceive("RP0");
      if (answer != null)
        return StringHelper.TryParseFloatNaN(answer.Answer);
      else
        return null;
    }

    public float? ReadTemperature()
    {
      var answer = Tranceive("RT0");
      if (answer != null)
        return StringHelper.TryParseFloatNaN(answer.Answer);
      else
        return null;
    }

    public Unit? ReadUnit()
    {
      var answer = Tranceive("UT");
      if (answer != null)
        return (Unit)byte.Parse(answer.Answer);
      else
        return null;
    }
    public bool WriteUnit(Unit unit)
    {
      var answer = Tranceive("UT", ((byte)unit).ToString());
      if (answer != null)
        return true;
      else
        return false;
    }

    public bool AdjustZero()
    {
      var answer = Tranceive("SZ");
      return answer != null && "OK".Equals(answer.Answer);
    }
    public bool WriteAddress(byte addr)
    {
      var answer = Tranceive("AD", addr.ToString());
      // The device must echo the new address in two-digit form, so writing 5 expects the payload
      // "05".
      return answer != null && answer.Answer.Equals(addr.ToString("00"));
    }
    #endregion

    #region Types
    public enum Unit : byte
    {
      kPa = 0,
      MPa,
      mH2O,
      bar,
      Psi,
      mbar
    }
    #endregion

    #region Intern
    class BF2Answer
    {
      public byte Address { get; set; }

      public string Answer { get; set; }

    }
    BF2Answer Tranceive(string command, string parameter = "")
    {
      int handle = -1;
      try
      {
        if ((handle = Port.Open(PortType, PortAddress, 100)) > 0)
        {
          Port.Config(handle, $"{9600},n,8,1");
          string cmd = $"${Address:00}{command}{parameter}";
          cmd = $"{cmd}{CalcChecksum(cmd)}{'\r'}";
          Port.Write(handle, Encoding.UTF8.GetBytes(cmd));
          byte[] buffer = new byte[1];
          using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
          {
            int count = 0;
            while ((count = Port.Read(handle, ref buffer, 1500)) > 0)
            {
              ms.Write(buffer, 0, count);
              // Each carriage return triggers a checksum test. On a mismatch the bytes stay in the
              // stream and reading goes on until Read returns nothing, which ends in null.
              if (buffer[0] == 0x0d)
              {
                string answer = Encoding.UTF8.GetString(ms.ToArray());
                answer = answer.Trim();
                string csOut = answer.Substring(answer.Length - 2);
                var csIn = CalcChecksum(answer.Substring(0, answer.Length - 2));
                if (Equals(csOut, csIn))
                {
                  // Character 0 is '$', characters 1-2 are the reply address and the last two are
                  // the checksum, so the payload is the Length - 5 characters in between.
                  return new BF2Answer() { Address = byte.Parse(answer.Substring(1, 2)), Answer = answer.Substring(3, answer.Length - 5) };
                }
              }
            }
          }
        }
      }
      catch
      {
      }
      finally
      {
        if (handle > 0)
          Port.Close(handle);
      }
      return null;
    }

    /// <summary>
    /// XOR of every UTF-8 byte after the leading '$', written as two uppercase hex digits, high
    /// nibble first. For "$00ID" the bytes 0x30, 0x30, 0x49, 0x44 give 0x0D, so the checksum is
    /// "0D".
    /// </summary>
    static object CalcChecksum(string cmd)
    {
      //First byte is '$'. Perform "Xor" with byte by byte
      byte[] buffer = Encoding.UTF8.GetBytes(cmd.Substring(1));
      int xor = 0;
      foreach (byte b in buffer)
      {
        xor ^= b;
      }

      int CSB1 = xor & 0x0f;
      int CSB2 = (xor & 0xf0) >> 4;
      return string.Format("{0:X}{1:X}", CSB2, CSB1);
    }
    #endregion
  }
}
