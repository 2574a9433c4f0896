/*
 * Controls a dew point instrument over a 9600 8N1 serial line using text commands ending in CR and
 * replies ending in LF. Each reading method sends the name of a ReadCmds member followed by "?"
 * and parses the reply as a float. Each switch or setting is read with "Name?" and changed with
 * "Name=value"; the setter then reads the state back and reports whether it matches. Tranceive
 * opens and closes the port for every exchange and turns any failure or missing reply into null.
 */
using System;
using wExtDriverPortable.Modbus;
using wDevicePortable.PortDriver;
using System.Text;
using System.IO;
using static wExtDriverPortable.DewPointMirror.MBWx73;

namespace wExtDriverPortable.DewPointMirror
{
  /// <summary>
  /// MBW x73 independent mirrors dew point tester.
  /// Serial ASCII protocol.
  /// </summary>
  public class MBWx73
  {
    #region Public

    public Type PortType { get; set; }

    public string PortAddress { get; set; }

    public MBWx73(Type portType, string portAddress)
    {
      PortType = portType;
      PortAddress = portAddress;
    }

    public bool Identify()
    {
      string response = ReadID();
      // Both "DPM" and "73" must appear somewhere in the ID reply; their order is not checked.
      return response != null && response.Contains("DPM") && response.Contains("73");
    }

    public string ReadID()
    {
      return Tranceive("ID?", 500);
    }

    public float? ReadExternalTemp()
    {
      return ReadDpmValue(ReadCmds.Tx);
    }

    public float? ReadPreCoolerTemp()
    {
      return ReadDpmValue(ReadCmds.Tp);
    }

    public float? ReadMirrorTemp()
    {
      return ReadDpmValue(ReadCmds.Tm);
    }

    public float? ReadHeadTemp()
    {
      return ReadDpmValue(ReadCmds.Th);
    }

    public float? ReadHumi()
    {
      return ReadDpmValue(ReadCmds.RH);
    }

    public float? ReadDewPoint()
    {
      return ReadDpmValue(ReadCmds.DP);
    }

    public float? ReadFrostPoint()
    {
      return ReadDpmValue(ReadCmds.FP);
    }

    public float? ReadHeadPressure()
    {
      return ReadDpmValue(ReadCmds.P);
    }

    public float? ReadFlow()
    {
      return ReadDpmValue(ReadCmds.Flow);
    }

    public bool? ReadControl()
    {
      string response = Tranceive("Control?", 500);
      if (response != null)
      {
        // Any reply other than "1" after trimming, including error text, reads as false; only a
        // missing reply gives null.
        return response.Trim().Equals("1");
      }
      return null;
    }

    public bool SetControl(bool enable)
    {
      // The text ends in "\r?", so Tranceive appends one more CR and sends "Control=1\r?\r" as a
      // single write; it returns at the first LF, whichever command that line answers.
      string cmd = string.Format("Control={0}\r?", enable?"1":"0");
      string response = Tranceive(cmd, 500);
      if (response != null)
      {
        // Success needs a reply to the write and a separate readback equal to the requested state;
        // a null readback compares unequal and gives false.
        return ReadControl() == enable;
      }
      return false;
    }

    public bool? ReadPump()
    {
      string response = Tranceive("Pump?", 500);
      if (response != null)
      {
        return response.Trim().Equals("1");
      }
      return null;
    }

    public bool SetPump(bool enable)
    {
      string cmd = string.Format("Pump={0}\r?", enable ? "1" : "0");
      string response = Tranceive(cmd, 500);
      if (response != null)
      {
        return ReadPump() == enable;
      }
      return false;
    }

    public int? ReadPumpPower()
    {
      string response = Tranceive("Pump.dutyCycle?", 500);
      if (response != null)
      {
        int value = 0;
        if (int.TryParse(response.Trim(), out value))
          return value;
      }
      return null;
    }

    public bool SetPumpPower(int power)
    {
      string cmd = string.Format("Pump.dutyCycle={0}\r?", power);
      string response = Tranceive(cmd, 500);
      if (response != null)
      {
        // With power 40 the readback must parse to exactly 40; a reply that is not an integer
        // yields null and so false.
        return ReadPumpPower() == power;
      }
      return false;
    }

    public bool? ReadHeater()
    {
      string response = Tranceive("Heater?", 500);
      if (response != null)
      {
        return response.Trim().Equals("1");
      }
      return null;
    }

    public bool SetHeater(bool enable)
    {
      string cmd = string.Format("Heater={0}\r?", enable ? "1" : "0");
      string response = Tranceive(cmd, 500);
      if (response != null)
      {
        return ReadHeater() == enable;
      }
      return false;
    }

    public bool? ReadPreCooler()
    {
      string response = Tranceive("PreCooler?", 500);
      if (response != null)
      {
        return response.Trim().Equals("1");
      }
      return null;
    }

    public bool SetPreCooler(bool enable)
    {
      string cmd = string.Format("PreCooler={0}\r?", enable ? "1" : "0");
      string response = Tranceive(cmd, 500);
      if (response != null)
      {
        return ReadPreCooler() == enable;
      }
      return false;
    }

    #endregion Public

    #region Private

    /// <summary>
    /// Member names are sent verbatim as command text, so renaming a member changes the command
    /// sent to the device.
    /// </summary>
    enum ReadCmds
    {
      DP,
      FP, 
      RH, 
      RHw, 
      PPMv, 
      PPMw, 
      AH, 
      SH, 
      VP, 
      P, 
      Pa, 
      Flow, 
      Tx, 
      Tp, 
      Tm, 
      Th, 
      Om, 
      Ox
    }

    private float? ReadDpmValue(ReadCmds cmd)
    {
      // For example ReadCmds.Flow is formatted as "Flow?".
      string response = Tranceive(string.Format("{0}?", cmd), 500);
      if (response != null)
      {
        // The reply, trailing line ending included, goes straight to
        // StringHelper.TryParseFloatNaN; any non-null reply yields a value here.
        return StringHelper.TryParseFloatNaN(response);
      }
      return null;
    }

    private string Tranceive(string cmd, int timeout)
    {
      if (string.IsNullOrWhiteSpace(cmd))
        return null;
      // A command not already ending in CR gets one, so "ID?" goes out as "ID?\r".
      if (cmd[cmd.Length - 1] != '\r')
        cmd += "\r";

      int portDescriptor = -1;
      try
      {
        if ((portDescriptor = Port.Open(PortType, PortAddress, 100)) > 0)
        {
          Port.Config(portDescriptor, string.Format("{0},n,8,1", 9600));

          byte[] outBytes = Encoding.UTF8.GetBytes(cmd);
          Port.Write(portDescriptor, outBytes);

          byte[] buf = new byte[1];
          using (var inStream = new System.IO.MemoryStream())
          {
            int n = 0;
            // Each Read waits up to timeout ms for a byte; a gap longer than that before the LF
            // gives null, while a steady stream of bytes keeps the loop going.
            while ((n = Port.Read(portDescriptor, ref buf, timeout)) > 0)
            {
              inStream.Write(buf, 0, n);
              if (buf[0] == 10)  // detect "LF" marker at end of message
              {
                // MBW indicates the end of response by LF (10). The method now returns, not waiting for any communication timeout
                var res = Encoding.UTF8.GetString(inStream.ToArray());
                return res;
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
