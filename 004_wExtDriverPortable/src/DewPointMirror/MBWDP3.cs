/*
 * Listens passively to a serial dew point mirror that sends readings without being asked, at 9600
 * 8N1. Update captures up to one second of output through Receive, splits it at carriage returns
 * and parses fixed-width DP and DT lines into DewPoint and Temp. Both properties start as NaN and
 * keep their last parsed value when a later capture lacks that line.
 */
using System;
using System.Linq;
using System.Text;
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.DewPointMirror
{
  /// <summary>
  /// MBW DP3 dew point mirror.
  /// Serial ASCII protocol.
  /// </summary>
  public class MBWDP3
  {
    #region Public

    public Type PortType { get; set; }

    public string PortAddress { get; set; }

    public float Temp { get; private set; }

    public float DewPoint { get; private set; }

    public MBWDP3(Type portType, string portAddress)
    {
      PortType = portType;
      PortAddress = portAddress;
      Temp = float.NaN;
      DewPoint = float.NaN;
    }

    public bool Update()
    {
      string response = Receive(1000);
      if (!string.IsNullOrWhiteSpace(response))
      {
        string[] data = response.Split('\r');
        bool wasReceived = false;
        foreach (string line in data)
        {
          // Only lines exactly 14 characters long are accepted; the value is the text from index 7
          // on, i.e. the last seven characters.
          if (line.StartsWith("DP") && line.Length == 14)
          {
            wasReceived = true;
            string sTemp = line.Substring(7);
            DewPoint = StringHelper.TryParseFloatNaN(sTemp);
          }
          if (line.StartsWith("DT") && line.Length == 14)
          {
            wasReceived = true;
            string sTemp = line.Substring(7);
            Temp = StringHelper.TryParseFloatNaN(sTemp);
          }
        }
        // True if at least one DP or DT line matched, even when its value text did not parse.
        return wasReceived;
      }
      return false;
    }

    #endregion Public

    #region Private

    private string Receive(int duration)
    {
      int portDescriptor = -1;
      try
      {
        if ((portDescriptor = Port.Open(PortType, PortAddress, 100)) > 0)
        {
          Port.Config(portDescriptor, string.Format("{0},n,8,1", 9600));

          var now = DateTime.Now;

          byte[] buf = new byte[1];
          using (var inStream = new System.IO.MemoryStream())
          {
            do
            {
              // windows serial port read
              if (Port.Read(portDescriptor, ref buf, 100) > 0)
                inStream.Write(buf, 0, 1);
              // Collection stops early at 300 bytes, otherwise runs for the full duration; lines
              // cut at either end fail the length check and are ignored.
              if (inStream.Length >= 300)
                break;
            } while ((DateTime.Now - now).TotalMilliseconds < duration);

            return Encoding.UTF8.GetString(inStream.ToArray());
          }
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
