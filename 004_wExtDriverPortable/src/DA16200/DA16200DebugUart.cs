/*
 * Talks to a Wi-Fi module's text console over a 230400 baud serial line, sending one command at a
 * time and gathering the printed reply line by line. Tranceive opens the port per call, writes the
 * command with a trailing LF, splits incoming bytes at each LF and hands each trimmed line to a
 * caller-supplied predicate. The collected lines come back only once the predicate accepts one;
 * otherwise the result is null after the time budget. The public query methods first send a menu
 * command ("sys" or "net") and wait for its banner before issuing the real command.
 */
using System;
using System.Text;
using System.IO;
using wDevicePortable.PortDriver;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;

namespace wExtDriverPortable.DA16200
{
  /// <summary>
  /// Driver for DA16200's debug UART
  /// </summary>
  public class DA16200DebugUart
  {
    private const int BaudRate = 230400;

    public DA16200DebugUart(Type portType, string portAddress)
    {
      PortType = portType;
      PortAddress = portAddress;
    }

    public Type PortType { get; set; }

    public string PortAddress { get; set; }

    public void Reboot()
    {
      // Workaround against garbage left in the pipeline
      Tranceive("help", (_) => false, -1);
      // With a timeout of -1 the read loop never runs, so the "help" exchange only writes the
      // command; the pause gives the module time before "reboot" is sent.
      Thread.Sleep(100);
      // The predicate never matches, so this call writes "reboot", drains output for 500 ms and
      // returns null; Reboot reports no outcome.
      Tranceive("reboot", (_) => false, 500);
    }

    public string[] ReadMACAddresses()
    {
      var sysResponse = Tranceive("sys", (line) => line?.Contains("\"SYS\"") ?? false);
      if (sysResponse == null)
        return null;

      // Collection stops at the first WLAN1 line, so WLAN0 is found only if its line arrives
      // before that.
      var getwlanmacResponse = Tranceive("getwlanmac", (line) => line?.StartsWith("WLAN1") ?? false);
      if (getwlanmacResponse == null)
        return null;

      // WLAN0 - 8C:CE:4E:9F:7F:9F - 0x14 -> WLAN0 - Station
      string wlan0_raw = getwlanmacResponse.FirstOrDefault(l => l.StartsWith("WLAN0"));
      // Index 1 of the " - " split is the MAC field; a missing line or too few fields leaves null
      // in that slot of the returned array.
      string wlan0_mac = wlan0_raw
          ?.Split(new string[] { " - " }, StringSplitOptions.RemoveEmptyEntries)
          ?.ElementAtOrDefault(1);

      // WLAN1 - 8C:CE:4E:9F:7F:A0 - 0x1E -> WLAN1 - Fast WiFi/Remote Commande
      string wlan1_raw = getwlanmacResponse.FirstOrDefault(l => l.StartsWith("WLAN1"));
      string wlan1_mac = wlan1_raw
          ?.Split(new string[] { " - " }, StringSplitOptions.RemoveEmptyEntries)
          ?.ElementAtOrDefault(1);

      return new string[] { wlan0_mac, wlan1_mac };
    }

    /// <summary>
    /// DA16200 & PIC18F specific.
    /// Reboots DA16200 in default AP mode, then parse its log looking for MAC address.
    /// </summary>
    public string RestartInDefaultApModeAndReturnMACAddress()
    {
      var netResponse = Tranceive("net", (line) => line?.Contains("\"NET\"") ?? false);
      if (netResponse == null)
        return null;

      // Waits up to 5000 ms for the ready line instead of the default 1000.
      var defapResponse = Tranceive("defap", (line) => line?.Contains("Soft-AP is Ready") ?? false, 5000);
      if(defapResponse == null)
        return null;

      /*
      Soft-AP Mode... Enabled

      [Get Started & Advanced Setting]
      SSID        : Renesas-4AAB
      Chanel      : 1
      MAC Address : 78:9C:85:DB:3C:4B
      Use NET1 IP Addr...

      001) 02:30:25:926 NOTICE> DHCP Server Start IF1
      002)
      003) Soft-AP is Ready
      */
      var line = defapResponse.FirstOrDefault(l => l.Contains("MAC Address")) ?? "";
      // The empty-string fallback simply fails to match, giving null.
      var match = _macAddressRegex.Match(line);
      return match.Success ? match.Value : null;
    }

    private IList<string> Tranceive(string cmd, Func<string, bool> endOfAnswerDetect, int timeOutMilliSeconds = 1000)
    {
      if (string.IsNullOrWhiteSpace(cmd))
        return null;
      if (cmd[cmd.Length - 1] != '\n')
        cmd += "\n";

      int portDescriptor = -1;
      try
      {
        if ((portDescriptor = Port.Open(PortType, PortAddress, 100)) > 0)
        {
          Port.Config(portDescriptor, string.Format("{0},n,8,1", BaudRate));

          byte[] outBytes = Encoding.UTF8.GetBytes(cmd);
          Port.Write(portDescriptor, outBytes);

          var stopwatch = Stopwatch.StartNew();
          var answerLines = new List<string>();

          byte[] buf = new byte[1];
          using (var inStream = new MemoryStream())
          {
            // The budget is checked between reads of up to 100 ms, so a call can overrun
            // timeOutMilliSeconds by about one read.
            while (stopwatch.ElapsedMilliseconds < timeOutMilliSeconds)
            {
              if (Port.Read(portDescriptor, ref buf, 100) == 1)
              {
                inStream.Write(buf, 0, 1);
                if (buf[0] == 10) // detect "new line" marker
                {
                  var lineStr = Encoding.UTF8.GetString(inStream.ToArray()).TrimEnd();
                  // Rewinding and truncating the stream starts the next line empty while reusing
                  // the same buffer.
                  inStream.Position = 0;
                  inStream.SetLength(0);
                  answerLines.Add(lineStr);

                  if (endOfAnswerDetect(lineStr) == true)
                    return answerLines;
                }
              }
            }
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

    /// <summary>
    /// Six hex pairs, each optionally followed by a colon, so a colon-separated MAC matches as a
    /// whole.
    /// </summary>
    private static readonly Regex _macAddressRegex = new Regex(@"([0-9A-Fa-f]{2}[:]?){6}", RegexOptions.Compiled);
  }
}
