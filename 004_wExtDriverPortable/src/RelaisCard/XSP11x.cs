/*
 * Drives an eight-channel digital I/O card over a text protocol in which each group of four
 * channels travels as one character, the nibble value plus 0x40. Tranceive sends a command ending
 * in a carriage return and returns the reply up to and including the next carriage return, opening
 * and closing the port per call. ReadInputs and ReadOutputs decode reply characters 1 and 2 into
 * bool maps, and WriteOutputs encodes the same layout.
 */
using System;
using System.Text;
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.RelaisCard
{
  public class XSP11x
  {
    public Type PortType { get; set; }

    public string PortAddress { get; set; }

    public XSP11x(Type portType, string portAddress)
    {
      PortType = portType;
      PortAddress = portAddress;
    }

    #region Interface
    public bool Identify()
    {
      bool[] inputs = ReadInputs();
      bool[] outputs = ReadOutputs();
      if (inputs != null && outputs != null)
        return true;

      return false;
    }

    public bool Reset()
    {
      // Reset waits up to 10000 ms per reply byte, far longer than the 250 ms used by the other
      // commands.
      string ret = Tranceive("X", 10000);
      return ret != null;
    }

    public bool[] ReadInputs()
    {
      var answer = Tranceive("I", 250);
      if (answer?.Length >= 3)
      {
        // Character 0 is skipped, character 1 holds channels 4-7 and character 2 holds channels
        // 0-3. For example, 'C' (0x43) and 'A' (0x41) give i1 = 3 and i0 = 1, so map[0], map[4]
        // and map[5] are true.
        int i1 = Convert.ToByte(answer[1]) - 0x40;
        int i0 = Convert.ToByte(answer[2]) - 0x40;
        bool[] map = new bool[8];
        for (int i = 0; i < 4; i++)
        {
          map[i] = (i0 & (1 << i)) != 0;
          map[i + 4] = (i1 & (1 << i)) != 0;
        }
        return map;
      }
      else
        return null;
    }

    public bool[] ReadOutputs()
    {
      var answer = Tranceive("O", 250);
      if (answer?.Length >= 3)
      {
        int i1 = Convert.ToByte(answer[1]) - 0x40;
        int i0 = Convert.ToByte(answer[2]) - 0x40;
        bool[] map = new bool[8];
        for (int i = 0; i < 4; i++)
        {
          map[i] = (i0 & (1 << i)) != 0;
          map[i + 4] = (i1 & (1 << i)) != 0;
        }
        return map;
      }
      else
        return null;
    }

    public bool WriteOutputs(bool[] states)
    {
      if (states != null && states.Length == 8)
      {
        int i1 = 0;
        int i0 = 0;
        for (int i = 0; i < 4; i++)
        {
          if (states[i])
            i0 |= (1 << i);
          else
            i0 &= ~(1 << i);
          if (states[i + 4])
            i1 |= (1 << i);
          else
            i1 &= ~(1 << i);
        }
        // The first character after 'O' carries states 4-7 and the second carries states 0-3,
        // matching the read layout; with states[0] and states[5] set the command is "OBA".
        char c0 = Convert.ToChar(i1 + 0x40);
        char c1 = Convert.ToChar(i0 + 0x40);
        
        return Tranceive($"O{c0}{c1}", 250) != null;
      }
      else
        return false;
    }
    #endregion

    #region Intern
    string Tranceive(string cmd, int timeout)
    {
      if (string.IsNullOrWhiteSpace(cmd))
      {
        return null;
      }
      if (cmd[cmd.Length - 1] != 13)
        cmd += "\r";

      int handle = -1;
      try
      {
        if ((handle = Port.Open(PortType, PortAddress, 100)) > 0)
        {
          Port.Config(handle, $"{9600},n,8,1");
          byte[] txBuffer = Encoding.UTF8.GetBytes(cmd);
          Port.Write(handle, txBuffer);
          byte[] buffer = new byte[1];
          using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
          {
            int count = 0;
            while ((count = Port.Read(handle, ref buffer, timeout)) > 0)
            {
              ms.Write(buffer, 0, count);
              if (buffer[0] == 0x0d)
              {
                return Encoding.UTF8.GetString(ms.ToArray());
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
    #endregion

  }
}
