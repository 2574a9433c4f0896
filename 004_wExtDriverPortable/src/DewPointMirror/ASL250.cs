/*
 * Drives a serial dew point instrument that, once switched into continuous mode, streams lines
 * prefixed A (dew/frost point) and B (temperature). Update starts a background UpdateLoop on
 * demand and waits up to 500 ms for it to signal a fresh pair. The loop keeps running only while
 * Update keeps being called, and switches the instrument back to single-message mode before it
 * ends. Every port access, including each Read in the loop, opens and closes the port itself at
 * 19200 baud, 8 data bits, 2 stop bits with DTR.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.DewPointMirror
{
  /// <summary>
  /// Dew point tester for air QC of some kind.
  /// Serial ASCII protocol.
  /// </summary>
  public class ASL250
  {
    #region Public

    /// <summary>
    /// Shared by all instances: each UpdateLoop adds itself while running and removes itself on
    /// exit, always under a lock on the list.
    /// </summary>
    public static List<ASL250> RunningInstances { get; private set; } = new List<ASL250>();

    public Type PortType { get; set; }

    public string PortAddress { get; set; }

    /// <summary>
    /// Temp and DewFrostPoint keep their last parsed values and stay 0 until the first complete
    /// pair is parsed.
    /// </summary>
    public float Temp { get; private set; }

    public float DewFrostPoint { get; private set; }

    public ASL250(Type portType, string portAddress)
    {
      PortType = portType;
      PortAddress = portAddress;
      _LastUpdateAsk = Environment.TickCount;
      _Updated = new AutoResetEvent(false);
    }

    public bool Identify()
    {
      string response = Tranceive("QP", 500);
      return response != null && response.StartsWith("P");
    }

    public bool Update()
    {
      if (_UpdateTask == null || _UpdateTask.Status != TaskStatus.Running)
      {
        _UpdateTask = new Task(UpdateLoop);
        _UpdateTask.Start();
      }
      // Refreshing this stamp keeps the loop alive; the loop ends once Ticks.TimedOut reports
      // 10000 ms past the latest value.
      _LastUpdateAsk = Environment.TickCount;
      // Returns false if no complete A/B pair arrives within 500 ms; a signal left over from an
      // earlier pair is consumed at once, as the event auto-resets.
      return _Updated.WaitOne(500);
    }

    public void Abort()
    {
      if (_UpdateTask?.Status == TaskStatus.Running)
      {
        // Backdating the stamp by 20000 ms makes the loop's next timeout check true, so it exits
        // after its current reads; up to 10 s are allowed for that.
        _LastUpdateAsk = Environment.TickCount - 20000;
        _UpdateTask.Wait(TimeSpan.FromSeconds(10));
      }
    }
    #endregion Public

    #region Private

    private void UpdateLoop()
    {
      lock (RunningInstances) if (!RunningInstances.Contains(this)) RunningInstances.Add(this);

      // The reply to A3 is read and discarded.
      Tranceive("A3", 500); // Start continuous message mode

      bool stop = false;
      do
      {
        string answer = Read(1500);
        string answer2 = Read(1500);
        // Both reads must give non-blank lines before anything is parsed or the event is set; a
        // lone line is thrown away.
        List<string> lines = new string[] { answer, answer2 }.Where(pl => !string.IsNullOrWhiteSpace(pl)).ToList();
        if (lines.Count == 2)
        {
          foreach (string line in lines)
          {
            if (line.StartsWith("A"))
            {
              // Strips the prefix, spaces and the unit letter, e.g. "A -12.3 C" becomes "-12.3".
              string line2 = line.Substring(1).Replace(" ", "").Replace("C", "").Trim();
              DewFrostPoint = StringHelper.TryParseFloatNaN(line2);
            }
            else if (line.StartsWith("B"))
            {
              string line2 = line.Substring(1).Replace(" ", "").Replace("C", "").Trim();
              Temp = StringHelper.TryParseFloatNaN(line2);
            }
          }
          _Updated.Set();
        }

        Task.Delay(10).Wait();

        // Once the timeout holds, the loop ends after this pass and sends A4.
        stop |= Ticks.TimedOut(_LastUpdateAsk, 10000);
      }
      while (!stop);

      Tranceive("A4", 500);    // Return to single message mode

      lock (RunningInstances) if (RunningInstances.Contains(this)) RunningInstances.Remove(this);
    }

    private string Tranceive(string cmd, int timeout)
    {
      if (string.IsNullOrWhiteSpace(cmd))
        return null;
      // ASL250 expects commands terminated with a LF
      if (cmd[cmd.Length - 1] != '\n')
        cmd += "\n";

      int portDescriptor = -1;
      try
      {
        if ((portDescriptor = Port.Open(PortType, PortAddress, 100)) > 0)
        {
          Port.Config(portDescriptor, string.Format("{0},n,8,2,DTR", 19200));

          byte[] outBytes = Encoding.UTF8.GetBytes(cmd);
          Port.Write(portDescriptor, outBytes);

          byte[] buf = new byte[1];
          using (var inStream = new System.IO.MemoryStream())
          {
            int n = 0;
            while ((n = Port.Read(portDescriptor, ref buf, timeout)) > 0)
            {
              inStream.Write(buf, 0, n);
              if (buf[0] == 10) // detect "LF" marker
              {
                return Encoding.UTF8.GetString(inStream.ToArray());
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

    /// <summary>
    /// Same LF framing as Tranceive without writing anything, used to pick up the lines the
    /// instrument streams by itself.
    /// </summary>
    private string Read(int timeout)
    {
      int portDescriptor = -1;
      try
      {
        if ((portDescriptor = Port.Open(PortType, PortAddress, 100)) > 0)
        {
          Port.Config(portDescriptor, string.Format("{0},n,8,2,DTR", 19200));

          byte[] buf = new byte[1];
          using (var inStream = new System.IO.MemoryStream())
          {
            int n = 0;
            while ((n = Port.Read(portDescriptor, ref buf, timeout)) > 0)
            {
              inStream.Write(buf, 0, n);
              if (buf[0] == 10) // detect "LF" marker
              {
                return Encoding.UTF8.GetString(inStream.ToArray());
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

    private Task _UpdateTask;
    private int _LastUpdateAsk;
    private AutoResetEvent _Updated;

    #endregion Private
  }
}
