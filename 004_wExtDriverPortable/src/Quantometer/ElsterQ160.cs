/*
 * Queries a flow meter with the command "IDNQ160". Tranceive terminates it with a carriage return,
 * sends it on a port opened and configured per request, and collects the reply up to the first
 * line feed, which ReadFlow then parses. Null means no reply, no "Flow=" marker, or an exception.
 */
using System;
using System.Text;
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.Quantometer
{
  public class ElsterQ160
  {
    /// <summary>
    /// 9600,n,8,1,DTR,RTS
    /// </summary>
    public Type PortType { get; set; }

    public string PortAddress { get; set; }

    public ElsterQ160(Type portType, string portAddress)
    {
      PortType = portType;
      PortAddress = portAddress;
    }

    #region Command set
    public bool Identify()
    {
      // Identification succeeds only if a flow value could be read.
      return ReadFlow() != null;
    }

    public float? ReadFlow()
    {
      string ret = Tranceive("IDNQ160", 100);
      if (ret != null && ret.Contains("Flow="))
      {
        return StringHelper.TryParseFloatNaN(ret.Substring(5));
      }
      else
        return null;
    }
    #endregion

    #region Intern

    string Tranceive(string cmd, int timeout)
    {
      if (string.IsNullOrWhiteSpace(cmd))
      {
        return null;
      }
      // A command that already ends in a carriage return is left as is, so it is never terminated
      // twice.
      if (cmd[cmd.Length - 1] != '\r')
        cmd += '\r';

      int handle = -1;
      try
      {
        if ((handle = Port.Open(PortType, PortAddress, 100)) > 0)
        {
          Port.Config(handle, $"{9600},n,8,1,DTR,RTS");
          byte[] txBuffer = Encoding.UTF8.GetBytes(cmd);
          Port.Write(handle, txBuffer);
          byte[] buffer = new byte[1];
          using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
          {
            int count = 0;
            while ((count = Port.Read(handle, ref buffer, timeout)) > 0)
            {
              ms.Write(buffer, 0, count);
              if (buffer[0] == '\n')
              {
                // The returned text still ends with the line feed and whatever came before it.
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
