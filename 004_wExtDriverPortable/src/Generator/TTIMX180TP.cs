/*
 * Drives a three-output power supply with text commands over serial or TCP, opening one port
 * session per call. Read methods send a query through Tranceive and parse the returned line,
 * yielding null when no line arrives. Set methods go through TranceiveCheckESR, which sends the
 * command and then "*ESR?" in the same session and returns the parsed status value. A setter
 * reports success only when that value is 0. The three outputs use the same command patterns and
 * differ only in the channel digit.
 */
using System;
using System.Text;
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.Generator
{
    public class TTIMX180TP
    {
        #region Constructor
        public TTIMX180TP(Type portType, string portAddress)
        {
            // An address without a colon gets ":9221" appended for any port type whose name
            // contains "TCP", e.g. "host" becomes "host:9221".
            if (portType.Name.Contains("TCP") && portAddress.IndexOf(":")==-1) portAddress += ":9221"; // Port has to be added for TCP ports
            PortType = portType;
            PortAddress = portAddress;
        }
        #endregion

        #region Public Interface
        public bool Idenitfy()
        {
            // Uses Tranceive's default of 200 ms per byte.
            string resp = Tranceive("*IDN?");
            return resp != null && resp.StartsWith("THURLBY THANDAR, MX180TP");
        }
        public bool? ReadOutput1Status()
        {
            string resp = Tranceive("OP1?");
            // Any reply that parses as nonzero counts as on; 0 is passed as the default.
            if (resp == null || resp.Length < 1) return (bool?)null;
            return StringHelper.TryParseIntDef(resp, 0) == 0 ? false : true;
        }
        public bool SetOutput1Status(bool enable)
        {
            return TranceiveCheckESR(string.Format("OP1 {0}", enable ? 1 : 0)) == 0;
        }
        public float? ReadOutput1Voltage()
        {
            string resp = Tranceive("V1?");
            // The first three characters are skipped before parsing, so a reply must be longer
            // than three characters, e.g. "V1 12.000" yields "12.000".
            if (resp == null || resp.Length <= 3) return (float?)null;
            return StringHelper.TryParseFloatNaN(resp.Substring(3));
        }
        public bool SetOutput1Voltage(float volt)
        {
            // Formatted with StringHelper.PointFormat as provider and three decimals, e.g. 5.25
            // becomes "V1 5.250".
            return TranceiveCheckESR(string.Format(StringHelper.PointFormat, "V1 {0:0.000}", volt)) == 0;
        }
        public float? ReadOutput1VoltageMeasured()
        {
            string resp = Tranceive("V1O?");
            if (resp == null) return (float?)null;
            // The unit letter is removed before parsing, e.g. "12.003V" leaves "12.003".
            return StringHelper.TryParseFloatNaN(resp.Replace("V",""));
        }
        public float? ReadOutput1Current()
        {
            string resp = Tranceive("I1?");
            if (resp == null || resp.Length <= 3) return (float?)null;
            return StringHelper.TryParseFloatNaN(resp.Substring(3));
        }
        public bool SetOutput1Current(float amps)
        {
            return TranceiveCheckESR(string.Format(StringHelper.PointFormat, "I1 {0:0.000}", amps)) == 0;
        }
        public float? ReadOutput1CurrentMeasured()
        {
            string resp = Tranceive("I1O?");
            if (resp == null) return (float?)null;
            // The "A" unit suffix is removed the same way as "V" for voltage.
            return StringHelper.TryParseFloatNaN(resp.Replace("A", ""));
        }
        public VoltageRangeOut1? ReadOutput1VoltageRange()
        {
            string resp = Tranceive("VRANGE1?");
            if (resp == null) return (VoltageRangeOut1?)null;
            // The parsed integer is cast to the enum without a range check; 0, the default, maps
            // to Invalid.
            return (VoltageRangeOut1?)StringHelper.TryParseIntDef(resp, 0);
        }
        public bool SetOutput1VoltageRange(VoltageRangeOut1 range)
        {
            // Sends the enum's numeric value, e.g. Range60V_3A sends "VRANGE1 3".
            return TranceiveCheckESR(string.Format("VRANGE1 {0}", (int)range)) == 0;
        }
        public bool? ReadOutput2Status()
        {
            string resp = Tranceive("OP2?");
            if (resp == null || resp.Length < 1) return (bool?)null;
            // Same nonzero-means-on rule as output 1.
            return StringHelper.TryParseIntDef(resp, 0) == 0 ? false : true;
        }
        public bool SetOutput2Status(bool enable)
        {
            return TranceiveCheckESR(string.Format("OP2 {0}", enable ? 1 : 0)) == 0;
        }
        public float? ReadOutput2Voltage()
        {
            string resp = Tranceive("V2?");
            if (resp == null || resp.Length <= 3) return (float?)null;
            // Same three-character prefix skip as output 1.
            return StringHelper.TryParseFloatNaN(resp.Substring(3));
        }
        public bool SetOutput2Voltage(float volt)
        {
            // Same three-decimal formatting as output 1, on channel 2.
            return TranceiveCheckESR(string.Format(StringHelper.PointFormat, "V2 {0:0.000}", volt)) == 0;
        }
        public float? ReadOutput2VoltageMeasured()
        {
            string resp = Tranceive("V2O?");
            if (resp == null) return (float?)null;
            return StringHelper.TryParseFloatNaN(resp.Replace("V", ""));
        }
        public float? ReadOutput2Current()
        {
            string resp = Tranceive("I2?");
            if (resp == null || resp.Length <= 3) return (float?)null;
            return StringHelper.TryParseFloatNaN(resp.Substring(3));
        }
        public bool SetOutput2Current(float amps)
        {
            return TranceiveCheckESR(string.Format(StringHelper.PointFormat, "I2 {0:0.000}", amps)) == 0;
        }
        public float? ReadOutput2CurrentMeasured()
        {
            string resp = Tranceive("I2O?");
            if (resp == null) return (float?)null;
            return StringHelper.TryParseFloatNaN(resp.Replace("A", ""));
        }
        public VoltageRangeOut2? ReadOutput2VoltageRange()
        {
            string resp = Tranceive("VRANGE2?");
            if (resp == null) return (VoltageRangeOut2?)null;
            // Values outside VoltageRangeOut2's members still cast without error.
            return (VoltageRangeOut2?)StringHelper.TryParseIntDef(resp, 0);
        }
        public bool SetOutput2VoltageRange(VoltageRangeOut2 range)
        {
            return TranceiveCheckESR(string.Format("VRANGE2 {0}", (int)range)) == 0;
        }
        public bool? ReadOutput3Status()
        {
            string resp = Tranceive("OP3?");
            if (resp == null || resp.Length < 1) return (bool?)null;
            // Same nonzero-means-on rule, for channel 3.
            return StringHelper.TryParseIntDef(resp, 0) == 0 ? false : true;
        }
        public bool SetOutput3Status(bool enable)
        {
            return TranceiveCheckESR(string.Format("OP3 {0}", enable ? 1 : 0)) == 0;
        }
        public float? ReadOutput3Voltage()
        {
            string resp = Tranceive("V3?");
            if (resp == null || resp.Length <= 3) return (float?)null;
            return StringHelper.TryParseFloatNaN(resp.Substring(3));
        }
        public bool SetOutput3Voltage(float volt)
        {
            return TranceiveCheckESR(string.Format(StringHelper.PointFormat, "V3 {0:0.000}", volt)) == 0;
        }
        public float? ReadOutput3VoltageMeasured()
        {
            string resp = Tranceive("V3O?");
            if (resp == null) return (float?)null;
            return StringHelper.TryParseFloatNaN(resp.Replace("V", ""));
        }
        public float? ReadOutput3Current()
        {
            string resp = Tranceive("I3?");
            if (resp == null || resp.Length <= 3) return (float?)null;
            return StringHelper.TryParseFloatNaN(resp.Substring(3));
        }
        public bool SetOutput3Current(float amps)
        {
            // Same three-decimal formatting, e.g. 1.5 becomes "I3 1.500".
            return TranceiveCheckESR(string.Format(StringHelper.PointFormat, "I3 {0:0.000}", amps)) == 0;
        }
        public float? ReadOutput3CurrentMeasured()
        {
            string resp = Tranceive("I3O?");
            if (resp == null) return (float?)null;
            return StringHelper.TryParseFloatNaN(resp.Replace("A", ""));
        }
        public VoltageRangeOut3? ReadOutput3VoltageRange()
        {
            string resp = Tranceive("VRANGE3?");
            if (resp == null) return (VoltageRangeOut3?)null;
            // Only 1 and 2 name ranges for output 3; other values still cast.
            return (VoltageRangeOut3?)StringHelper.TryParseIntDef(resp, 0);
        }
        public bool SetOutput3VoltageRange(VoltageRangeOut3 range)
        {
            return TranceiveCheckESR(string.Format("VRANGE3 {0}", (int)range)) == 0;
        }
        #endregion // Public Interface

        #region Private Functions
        #endregion  // Private Functions

        #region Internal Functions
        /// <summary>
        /// Returns the parsed status register after the command, or -1 when cmd is blank, the port
        /// fails to open, no parseable line arrives before the timeout, or an exception occurs.
        /// </summary>
        int TranceiveCheckESR(string cmd, int timeout = 200)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return -1;
            if (cmd[cmd.Length - 1] != '\n') cmd += "\n";
            int portId = -1;
            try
            {
                if ((portId = Port.Open(PortType, PortAddress, 100)) > 0)
                {
                    Port.Config(portId, string.Format("{0},n,8,1", 9600));
                    // Send Command
                    byte[] bytesCmd = UTF8Encoding.UTF8.GetBytes(cmd);
                    // The command and "*ESR?" are written back to back without a read in between,
                    // so the only line expected is the status reply.
                    Port.Write(portId, bytesCmd);
                    // Send ESR?
                    bytesCmd = UTF8Encoding.UTF8.GetBytes("*ESR?\n");
                    Port.Write(portId, bytesCmd);
                    // Read ESR result
                    byte[] buff = new byte[1];
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                    {
                        int rd = 0;
                        while ((rd = Port.Read(portId, ref buff, timeout)) > 0)
                        {
                            ms.Write(buff, 0, rd);
                            if (buff[0] == 0x0A)
                            {
                                string sval = UTF8Encoding.UTF8.GetString(ms.ToArray());
                                int val = 0x0;
                                // int.TryParse accepts the trailing line feed as whitespace. A
                                // line that fails to parse does not end the loop; bytes keep
                                // accumulating in the same buffer until a read times out, which
                                // ends in -1.
                                if (int.TryParse(sval,out val))
                                {
                                    return val;
                                }
                            }
                        }
                    }
                }
                return -1;
            }
            catch
            {
                return -1;
            }
            finally
            {
                // Closing in finally releases the port on every return path and on exceptions.
                if (portId > 0) Port.Close(portId);
            }
        }
        /// <summary>
        /// Same open, send, read-to-line-feed and close sequence as TranceiveCheckESR, but it
        /// returns the raw line.
        /// </summary>
        string Tranceive(string cmd, int timeout=200)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return null;
            if (cmd[cmd.Length-1] != '\n') cmd += "\n";
            int portId = -1;
            try
            {
                if ((portId = Port.Open(PortType, PortAddress, 100)) > 0)
                {
                    Port.Config(portId, string.Format("{0},n,8,1", 9600));
                    byte[] bytesCmd = UTF8Encoding.UTF8.GetBytes(cmd);
                    Port.Write(portId, bytesCmd);
                    byte[] buff = new byte[1];
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                    {
                        int rd = 0;
                        while ((rd = Port.Read(portId, ref buff, timeout)) > 0)
                        {
                            ms.Write(buff, 0, rd);
                            if (buff[0] == 0x0A)
                            {
                                // Callers receive this text with its trailing line feed still
                                // attached.
                                return UTF8Encoding.UTF8.GetString(ms.ToArray());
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
                if (portId > 0) Port.Close(portId);
            }
        }
        #endregion // Private and Internal Functions

        #region Public Types
        public enum VoltageRangeOut1
        {
            Invalid = 0, // Used for read command
            /// <summary>
            /// SetOutput1VoltageRange sends these numbers unchanged and ReadOutput1VoltageRange
            /// casts replies back to them.
            /// </summary>
            Range30V_6A = 1,
            Range15V_10A = 2,
            Range60V_3A = 3,
            Range30V_12A = 4,
            Range15V_20A = 5,
            Range60V_6A = 6,
            Range120_V3A = 7,
        }
        public enum VoltageRangeOut2
        {
            Invalid = 0, // Used for read command
            /// <summary>
            /// Output 2 accepts only three of output 1's range numbers.
            /// </summary>
            Range30V_6A = 1,
            Range15V_10A = 2,
            Range60V_3A = 3,
        }
        public enum VoltageRangeOut3
        {
            Invalid = 0, // Used for read command
            /// <summary>
            /// Output 3 has only two ranges.
            /// </summary>
            Range5V5_6A = 1,
            Range12V_1A5 = 2,
        }
        #endregion // Public Types

        #region Public Properties
        /// <summary>
        /// The constructor sets these, and each call opens the port with their current values.
        /// </summary>
        public Type PortType { get; set; }
        public string PortAddress { get; set; }
        #endregion // Public Properties
    }
}
