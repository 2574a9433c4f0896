/*
 * Drives a bench multimeter over a port using text commands, each ending in a line feed. Queries
 * go through Tranceive, which returns the first LF-terminated reply line. Setters go through
 * TranceiveCheckESR, which sends the command, then "*ESR?", and returns the parsed status
 * register; a value of 0 counts as success. Both helpers open the port at 9600 8N1 for one
 * exchange and close it in finally, so the only state shared between calls is PortType and
 * PortAddress. Open failures, timeouts and exceptions come back as null or -1 rather than being
 * thrown.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.DMM
{
    public class TTI1906
    {
        public enum Unit
        {
            ADC,
            AAC,
            A10DC,
            A10AC,
            OHMS,
            VDC,
            VAC
        }

        public enum Mode
        {
            SLOW,
            FAST
        }

        public enum Range
        {
            MaxLOW,
            LOW,
            NORMAL,
            HIGH,
            MaxHIGH,
            MaxOHMS,
            AUTO = 999
        }

        public Type PortType { get; set; }
        public string PortAddress { get; set; }

        /// <summary>
        /// Only stores where the instrument is; no port is opened until a command is sent.
        /// </summary>
        public TTI1906(Type portType, string portAddress) 
        {
            PortType = portType;
            PortAddress = portAddress;
        }

        /// <summary>
        /// A 250 ms timeout applies; no reply gives null and so false, as does any reply without
        /// the expected maker and model prefix.
        /// </summary>
        public bool Identify()
        {
            var str = Tranceive("*IDN?", 250);

            if (str != null && str.StartsWith("THURLBY-THANDAR,1906")) return true;

            return false;
        }

        /// <summary>
        /// The first space-separated token of the READ? reply is parsed and scaled to base units by
        /// its suffix text: "12.5 MV" gives 0.0125 and "1.2 KOHM" gives 1200. An empty reply, a
        /// reply with no space or a NaN parse yields null.
        /// </summary>
        public float? Read()
        {
            var res = Tranceive("READ?", 2000);

            if (!string.IsNullOrWhiteSpace(res) && res.Contains(" "))
            {
                var value = StringHelper.TryParseFloatNaN(res.Split(' ')[0]);

                if (!float.IsNaN(value))
                {
                    if (res.Contains("MA") || res.Contains("MV"))
                        value /= 1000;

                    if (res.Contains("KOHM"))
                        value *= 1000;

                    return value;
                }
            }
            return null;
        }

        /// <summary>
        /// Sends its own READ?, so it takes a second measurement rather than reusing Read's reply.
        /// It returns true when the reply contains OVERLOAD and null when no reply arrives.
        /// </summary>
        public bool? ReadOverload()
        {
            var res = Tranceive("READ?", 2000);
            if (res != null) return res.Contains("OVERLOAD");
            return null;
        }

        /// <summary>
        /// The enum name is sent verbatim as the command, so Unit.A10DC sends "A10DC". Success
        /// means the status register read back afterwards is 0.
        /// </summary>
        public bool SetUnit(Unit unit)
        {
            var chk = TranceiveCheckESR(unit.ToString(), 500);
            return chk == 0;
        }

        public bool SetMode(Mode mode)
        {
            var chk = TranceiveCheckESR($"{mode}", 500);
            return chk == 0;
        }

        /// <summary>
        /// AUTO is sent by name; any other range sends its ordinal, so NORMAL becomes "RANGE 2" and
        /// MaxOHMS "RANGE 5". AUTO's numeric value of 999 never goes on the wire.
        /// </summary>
        public bool SetRange(Range range)
        {
            int chk;
            if (range == Range.AUTO)
            {
                chk = TranceiveCheckESR($"{range}", 500);
            }
            else
            {
                chk = TranceiveCheckESR($"RANGE {(int)range}", 500);
            }
            return chk == 0;
        }

        /// <summary>
        /// Out-of-range values are clamped, not rejected: -3 sends "FILTER 0" and 12 sends "FILTER
        /// 9".
        /// </summary>
        public bool SetFilter(int filter)
        {
            filter = Math.Max(filter, 0);
            filter = Math.Min(filter, 9);

            var chk = TranceiveCheckESR($"FILTER {filter}", 500);
            return chk == 0;
        }

        /// <summary>
        /// Returns the integer reply to "*ESR?" sent right after cmd. It returns -1 for an empty
        /// command, an open failure, a timeout or an exception. A non-zero register means the
        /// instrument flagged the command.
        /// </summary>
        private int TranceiveCheckESR(string cmd, int timeout)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return -1;

            // A line feed is added only when missing, so a caller's own terminator is not doubled.
            if (cmd[cmd.Length-1] != '\n') cmd += "\n";

            var handle = -1;

            try
            {
                // A handle of 0 or below counts as an open failure. The 100 here is separate from
                // the read timeout.
                if ((handle = Port.Open(PortType, PortAddress, 100)) > 0)
                {
                    Port.Config(handle, $"{9600},n,8,1");

                    var sendData = Encoding.UTF8.GetBytes(cmd);
                    Port.Write(handle, sendData);

                    sendData = Encoding.UTF8.GetBytes("*ESR?\n");
                    Port.Write(handle, sendData);

                    byte[] readByte = new byte[1];
                    using (var readMs = new MemoryStream())
                    {
                        int readLen = 0;
                        // One byte is read per call, each with the full timeout. A read returning
                        // 0 or less ends the loop and yields -1.
                        while ((readLen = Port.Read(handle, ref readByte, timeout)) > 0)
                        {
                            readMs.Write(readByte, 0, readLen);

                            if (readByte[0] == 0x0A) 
                            {
                                string receivedData = Encoding.UTF8.GetString(readMs.ToArray());

                                var num = 0;
                                // int.TryParse allows surrounding white space, so "0\n" parses to
                                // 0. A line that does not parse stays in the buffer and reading
                                // continues until a timeout.
                                if (int.TryParse(receivedData, out num)) return num;
                            }
                        }
                    }
                }
                return -1;
            }
            catch { return -1; }
            finally { if (handle > 0) Port.Close(handle); }
        }

        /// <summary>
        /// Uses the same framing as TranceiveCheckESR without the status query. It returns the raw
        /// first line including its LF, or null.
        /// </summary>
        private string Tranceive(string cmd, int timeout)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return null;

            if (cmd[cmd.Length - 1] != '\n') cmd += "\n";

            var handle = -1;

            try
            {
                if ((handle = Port.Open(PortType, PortAddress, 100)) > 0)
                {
                    Port.Config(handle, $"{9600},n,8,1");

                    var sendData = Encoding.UTF8.GetBytes(cmd);
                    Port.Write(handle, sendData);

                    byte[] readByte = new byte[1];
                    using (var readMs = new MemoryStream())
                    {
                        int readLen = 0;
                        while ((readLen = Port.Read(handle, ref readByte, timeout)) > 0)
                        {
                            readMs.Write(readByte, 0, readLen);

                            if (readByte[0] == 0x0A)
                            {
                                string receivedData = Encoding.UTF8.GetString(readMs.ToArray());
                                return receivedData;
                            }
                        }
                    }

                    
                }
                return null;
            }
            catch { return null; }
            finally { if (handle > 0) Port.Close(handle); }
        }
    }
}
