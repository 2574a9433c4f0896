/*
 * Driver for a two-output power supply driven by text commands over a serial port at 9600 baud,
 * 8N1. Transmit sends a command without reading. Tranceive sends one and collects the reply up to
 * a carriage return. Each of them opens the port, configures it and closes it again in finally, so
 * no connection is held between calls. The setters use both: they transmit a setting, then query
 * it back, and report success only when the returned state or value matches.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

using wDevicePortable.PortDriver;

namespace wExtDriverPortable.PowerSupply
{
    public class Hameg8143
    {
        public System.Type PortType { get; set; }
        public string PortAddress { get; set; }
        /// <summary>
        /// Per-byte read timeout passed to Port.Read for verification queries; the constructor sets
        /// 500, and Identify uses its own 250.
        /// </summary>
        public int ReceiveTimeout { get; set; }

        public Hameg8143(System.Type portType, string portAddress)
        {
            this.PortType = portType;
            this.PortAddress = portAddress;
            this.ReceiveTimeout = 500;
        }

        public bool Identify()
        {
            string ret = Tranceive("ID?", 250);
            return (ret != null && ret.StartsWith("HAMEG Instruments,HM8143"));
        }

        public bool SetRemote(bool remoteEnable)
        {
            string cmd = $"RM{(remoteEnable ? 1 : 0)}";
            Transmit(cmd);
            // The status reply must contain the exact command text, so RM1 is confirmed only if
            // "RM1" appears in it.
            string ret = Tranceive("STA", ReceiveTimeout);
            return (ret != null && ret.Contains(cmd));
        }

        public bool SetOutputs(bool on)
        {
            string cmd = $"OP{(on ? 1 : 0)}";
            Transmit(cmd);
            string ret = Tranceive("STA", ReceiveTimeout);
            return (ret != null && ret.Contains(cmd));
        }

        public bool SetVoltage1(float volt)
        {
            // Rounded to two decimals before sending so that the value read back can be compared
            // exactly: 5.126 is sent as 5.13.
            volt = Convert.ToSingle(Math.Round((double)volt, 2));
            Transmit(string.Format(StringHelper.PointFormat, "SU1:{0}", volt));

            string recv = Tranceive("RU1", ReceiveTimeout);
            // The reply is cut after its three-character prefix and before its last two
            // characters, one of which is the carriage return that Tranceive keeps. What remains
            // must parse to exactly the rounded setpoint.
            return (recv != null && recv.StartsWith("U1:") && StringHelper.TryParseFloatNaN(recv.Substring(3, recv.Length - 3 - 2)) == volt);
        }
        public bool SetVoltage2(float volt)
        {
            volt = Convert.ToSingle(Math.Round((double)volt, 2));
            Transmit(string.Format(StringHelper.PointFormat, "SU2:{0}", volt));

            string recv = Tranceive("RU2", ReceiveTimeout);
            return (recv != null && recv.StartsWith("U2:") && StringHelper.TryParseFloatNaN(recv.Substring(3, recv.Length - 3 - 2)) == volt);
        }
        public bool SetCurrent1(float miliamp)
        {
            // Milliamps are converted to amperes and rounded to three decimals, so 1234.6 mA is
            // sent as 1.235.
            var ampere = miliamp / 1000;
            ampere = Convert.ToSingle(Math.Round((double)ampere, 3));

            Transmit(string.Format(StringHelper.PointFormat, "SI1:{0}", ampere));

            string recv = Tranceive("RI1", ReceiveTimeout);
            // A zero setting is accepted once the reply carries the right prefix, whatever number
            // follows.
            return (recv != null && recv.StartsWith("I1:") && (StringHelper.TryParseFloatNaN(recv.Substring(3, recv.Length - 3 - 2)) == ampere || ampere == 0));
        }
        public bool SetCurrent2(float miliamp)
        {
            var ampere = miliamp / 1000;
            ampere = Convert.ToSingle(Math.Round((double)ampere, 3));
            Transmit(string.Format(StringHelper.PointFormat, "SI2:{0}", ampere));

            string recv = Tranceive("RI2", ReceiveTimeout);
            return (recv != null && recv.StartsWith("I2:") && (StringHelper.TryParseFloatNaN(recv.Substring(3, recv.Length - 3 - 2)) == ampere || ampere == 0));
        }

        /// <summary>
        /// Blank commands are dropped, and a carriage return is appended if missing. Exceptions are
        /// swallowed, and a non-positive handle from Port.Open skips the write, so callers learn of
        /// a failure only through the query that follows.
        /// </summary>
        private void Transmit(string cmd)
        {
            if (string.IsNullOrWhiteSpace(cmd))
            {
                return;
            }

            if (cmd[cmd.Length - 1] != '\r')
            {
                cmd += "\r";
            }

            int port = -1;
            try
            {
                if ((port = Port.Open(this.PortType, this.PortAddress, 100)) > 0)
                {
                    Port.Config(port, $"{9600},n,8,1");
                    byte[] buffer = Encoding.UTF8.GetBytes(cmd);
                    Port.Write(port, buffer);
                }
            }
            catch
            {
            }
            finally
            {
                if (port > 0)
                {
                    Port.Close(port);
                }
            }
        }

        /// <summary>
        /// Reads one byte at a time, each with the given timeout. As soon as a '\r' arrives it
        /// returns the bytes so far, including that '\r'. A read returning zero, a failed open or
        /// any exception gives null.
        /// </summary>
        private string Tranceive(string cmd, int timeout)
        {
            if (string.IsNullOrWhiteSpace(cmd))
            {
                return null;
            }

            if (cmd[cmd.Length - 1] != '\r')
            {
                cmd += "\r";
            }

            int port = -1;
            try
            {
                if ((port = Port.Open(this.PortType, this.PortAddress, 100)) > 0)
                {
                    Port.Config(port, $"{9600},n,8,1");
                    byte[] buffer = Encoding.UTF8.GetBytes(cmd);
                    Port.Write(port, buffer);
                    byte[] recv = new byte[1];
                    using (MemoryStream ms = new MemoryStream())
                    {
                        int len = 0;
                        while ((len = Port.Read(port, ref recv, timeout)) > 0)
                        {
                            ms.Write(recv, 0, len);
                            if (recv[0] == '\r')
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
                return null;
            }
            finally
            {
                if (port > 0)
                {
                    Port.Close(port);
                }
            }
        }
    }
}
