/*
 * Controls a humidity generator over the port driver with text commands at 9600 baud, 8 data bits,
 * no parity and one stop bit, one open-send-read-close per Tranceive call. ReadRunStatus asks
 * "?RU" and casts the integer reply to RunStatus, and Identify passes on any reply. Purge,
 * Generate and Stop return at once when the generator already reports the wanted state; otherwise
 * they send the command and poll the status every 2 s until it matches or 30 s have passed.
 * ReadActualValues and ReadSetpoints split an eleven-field comma reply into ActualValues or
 * SetpointValues, and the two setters only check that some reply came back.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.Generator
{
    //Thunder Scientific Corporation

    // Single or Dual One-Pressure Humidity Generator Developer's Guide
    // 3900 RS-485 Single or Dual One-Pressure Humidity 

    // BPS:   9600
    // Data:  8
    // Parity:None 
    // Stop:  1

    public class Thunder3900
    {
        /// <summary>
        /// The integer values are those carried in the "?RU" reply and in the last field of the "?"
        /// reply; a number outside -1..1 still casts, but matches none of the named states.
        /// </summary>
        public enum RunStatus
        {
            Purging = -1, //"Purge"
            Idle = 0,
            Generating = 1 //"Gen"
        }

        /// <summary>
        /// Properties follow the field order of the "?" reply, index 0 to 10; with the sample reply
        /// in ReadActualValues, FrostPoint is -10.4, DewPoint -13.12 and the final 1 maps to
        /// Generating.
        /// </summary>
        public class ActualValues
        {
            public float FrostPoint { get; set; }
            public float DewPoint { get; set; }
            public float PPMv { get; set; }
            public float PPMw { get; set; }
            public float Humi { get; set; }
            public float SatPressure { get; set; }
            public float SatTemperature { get; set; }
            public float TestPressure { get; set; }
            public float TestTemperature { get; set; }
            public float FlowRate { get; set; }
            public RunStatus SystemStatus { get; set; }
        }

        /// <summary>
        /// Same field order for the "?SP" reply, except that the eleventh field is an integer
        /// control mode.
        /// </summary>
        public class SetpointValues
        {
            public float FrostPoint { get; set; }
            public float DewPoint { get; set; }
            public float PPMv { get; set; }
            public float PPMw { get; set; }
            public float Humi { get; set; }
            public float SatPressure { get; set; }
            public float SatTemperature { get; set; }
            public float TestPressure { get; set; }
            public float TestTemperature { get; set; }
            public float FlowRate { get; set; }
            public int ControlMode { get; set; }
        }

        public Type PortType { get; set; }
        public string PortAddress { get; set; }

        public Thunder3900(Type portType, string portAddress)
        {
            this.PortType = portType;
            this.PortAddress = portAddress;
        }

        public bool Identify()
        {
            // True for any reply at all, since ReadRunStatus only returns null when Tranceive
            // does.
            return ReadRunStatus().HasValue;
        }

        public RunStatus? ReadRunStatus()
        {
            string read = Tranceive("?RU");
            if (read != null)
            {
                // The parsed number is cast straight to RunStatus with no range check.
                return (RunStatus)StringHelper.TryParseIntDef(read, 0);
            }
            return null;
        }

        public bool Purge()
        {
            // No command is sent when the generator already reports Purging.
            var status = ReadRunStatus();
            if (status == RunStatus.Purging)
            {
                return true;
            }

            // The reply is read with only a 100 ms per-byte timeout and its content is ignored;
            // the status poll below decides the result.
            Tranceive("PURGE", 100);
            // The deadline counts from after the command; the do-while reads the status at least
            // once and sleeps 2 s between reads, so the call can take about 30 s plus read
            // timeouts.
            DateTime dt = DateTime.Now.AddSeconds(30);
            do
            {
                status = ReadRunStatus();
                if (status == RunStatus.Purging)
                {
                    break;
                }

                System.Threading.Tasks.Task.Delay(2000).Wait();

            } while (DateTime.Now <= dt);

            // A null status from a failed last read, or any other state at the deadline, gives
            // false.
            return status == RunStatus.Purging;
        }

        public bool Generate()
        {
            var status = ReadRunStatus();
            if (status == RunStatus.Generating)
            {
                return true;
            }

            // Same send-and-poll pattern as Purge, waiting for Generating.
            Tranceive("GENERATE", 100);
            DateTime dt = DateTime.Now.AddSeconds(30);
            do
            {
                status = ReadRunStatus();
                if (status == RunStatus.Generating)
                {
                    break;
                }

                System.Threading.Tasks.Task.Delay(2000).Wait();

            } while (DateTime.Now <= dt);

            return status == RunStatus.Generating;
        }

        public bool Stop()
        {
            var status = ReadRunStatus();
            if (status == RunStatus.Idle)
            {
                return true;
            }

            // Same send-and-poll pattern as Purge, waiting for Idle.
            Tranceive("STOP", 100);
            DateTime dt = DateTime.Now.AddSeconds(30);
            do
            {
                status = ReadRunStatus();
                if (status == RunStatus.Idle)
                {
                    break;
                }

                System.Threading.Tasks.Task.Delay(2000).Wait();

            } while (DateTime.Now <= dt);

            return status == RunStatus.Idle;
        }

        public ActualValues ReadActualValues()
        {
            //-10.4,-13.12,1691.0,925.0,25.7,737.2,23.31,969.2,19.31,0.0,1
            string read = Tranceive("?");
            if (read != null)
            {
                // RemoveEmptyEntries drops empty fields, so a reply with a blank value has fewer
                // than 11 fields and ends in null.
                var splits = read.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (splits.Length == 11)
                {
                    return new ActualValues
                    {
                        FrostPoint = StringHelper.TryParseFloatNaN(splits[0]),
                        DewPoint = StringHelper.TryParseFloatNaN(splits[1]),
                        PPMv = StringHelper.TryParseFloatNaN(splits[2]),
                        PPMw = StringHelper.TryParseFloatNaN(splits[3]),
                        Humi = StringHelper.TryParseFloatNaN(splits[4]),
                        SatPressure = StringHelper.TryParseFloatNaN(splits[5]),
                        SatTemperature = StringHelper.TryParseFloatNaN(splits[6]),
                        TestPressure = StringHelper.TryParseFloatNaN(splits[7]),
                        TestTemperature = StringHelper.TryParseFloatNaN(splits[8]),
                        FlowRate = StringHelper.TryParseFloatNaN(splits[9]),
                        SystemStatus = (RunStatus)StringHelper.TryParseIntDef(splits[10], 0)
                    };
                }
            }

            return null;
        }

        public SetpointValues ReadSetpoints()
        {
            string read = Tranceive("?SP");
            if (read != null)
            {
                var splits = read.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // Any count other than exactly 11 fields returns null.
                if (splits.Length == 11)
                {
                    return new SetpointValues
                    {
                        FrostPoint = StringHelper.TryParseFloatNaN(splits[0]),
                        DewPoint = StringHelper.TryParseFloatNaN(splits[1]),
                        PPMv = StringHelper.TryParseFloatNaN(splits[2]),
                        PPMw = StringHelper.TryParseFloatNaN(splits[3]),
                        Humi = StringHelper.TryParseFloatNaN(splits[4]),
                        SatPressure = StringHelper.TryParseFloatNaN(splits[5]),
                        SatTemperature = StringHelper.TryParseFloatNaN(splits[6]),
                        TestPressure = StringHelper.TryParseFloatNaN(splits[7]),
                        TestTemperature = StringHelper.TryParseFloatNaN(splits[8]),
                        FlowRate = StringHelper.TryParseFloatNaN(splits[9]),
                        ControlMode = StringHelper.TryParseIntDef(splits[10], 0)
                    };
                }
            }

            return null;
        }

        public bool SetDewPoint(float setpoint)
        {
            // The value is formatted through StringHelper.PointFormat as the format provider; any
            // reply ending in a carriage return counts as success, its content unchecked.
            var read = Tranceive(string.Format(StringHelper.PointFormat, "DP={0}", setpoint), 1000);
            return read != null;
        }

        public bool SetFlowRate(float setpoint)
        {
            var read = Tranceive(string.Format(StringHelper.PointFormat, "FL={0}", setpoint), 1000);
            return read != null;
        }
        
        //Write
        private string Tranceive(string cmd, int timeout = 1000)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return null;
            if (cmd[cmd.Length - 1] != '\r')
            {
                cmd += "\r";
            }

            int port = -1;
            try
            {
                // Open must return a positive handle; otherwise nothing is sent and null is
                // returned.
                if ((port = wDevicePortable.PortDriver.Port.Open(this.PortType, this.PortAddress, 100)) > 0)
                {
                    wDevicePortable.PortDriver.Port.Config(port, $"{9600},n,8,1");
                    var cmdBytes = System.Text.Encoding.UTF8.GetBytes(cmd);
                    //Write command
                    wDevicePortable.PortDriver.Port.Write(port, cmdBytes);
                    byte[] buffer = new byte[1];
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                    {
                        int bytesRead = 0;
                        while ((bytesRead = wDevicePortable.PortDriver.Port.Read(port, ref buffer, timeout)) > 0)
                        {
                            ms.Write(buffer, 0, bytesRead);
                            // The one-byte buffer makes buffer[0] the byte just read, so the
                            // exchange ends at the first carriage return, which stays in the
                            // returned text.
                            if (buffer[0] == 13) //End symbol
                            {
                                return System.Text.Encoding.UTF8.GetString(ms.ToArray());
                            }
                        }
                    }
                }

                return null;
            }
            catch
            {
                // Any exception from the port driver becomes null, which the callers treat as no
                // reply.
                return null;
            }
            finally
            {
                if (port > 0)
                {
                    wDevicePortable.PortDriver.Port.Close(port);
                }
            }
        }
    }
}
