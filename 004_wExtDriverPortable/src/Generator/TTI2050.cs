/*
 * Drives a signal generator with newline-terminated text commands on a port configured for 9600
 * baud, 8N1. Each command goes through Tranceive, which opens the port, sends, collects bytes up
 * to a line feed and closes the port again, so no connection stays open between calls. Identify
 * and SetFrequency check the reply; the other setters ignore it and return true.
 */
using System;
using System.Text;
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.Generator
{
    public class TTI2050
    {
        #region Constructor
        public TTI2050(Type portType, string portAddress)
        {
            PortType = portType;
            PortAddress = portAddress;
        }
        #endregion

        #region Public Interface
        public bool Idenitfy()
        {
            // Waits up to 200 ms per byte for the identity reply.
            string resp = Tranceive("*IDN?", 200);
            return resp != null && resp.StartsWith("THURLBY-THANDAR,TGR2050");
        }

        /// <summary>
        /// Sets the frequency of the Signal Generator
        /// </summary>
        /// <param name="frequencyMHZ">Frequency in MHZ</param>
        public bool SetFrequency(float frequencyMHZ)
        {
            // The value sent is frequencyMHZ * 1000, e.g. 100.5 yields "FREQ 100500".
            string cmd = String.Format("FREQ {0}", frequencyMHZ*1000.0f); // Frequency in Hz
            // With the default 50 ms timeout this returns null if no line arrives; the result is
            // unused either way.
            Tranceive(cmd);
            cmd = "FREQ?";
            string resp = Tranceive(cmd, 500);
            // The reply is trimmed, parsed and compared for exact float equality with the value
            // sent, so any rounding in the reply makes this return false.
            return resp != null && StringHelper.TryParseFloatNaN(resp.Trim()).Equals(frequencyMHZ*1000.0f);
        }
        /// <summary>
        /// Sets the Modulation Mode of the Signal Generator
        /// </summary>
        /// <param name="mode">Specific mode along with frtequency</param>
        public bool SetModulationMode(Mode mode)
        {
            int val = (int)mode;
            // Mode.None (ordinal 0) only sends MODOFF. Other modes send their ordinal without
            // MODON, e.g. AM_EXT gives "MOD_TYPE 9".
            if (val == 0)
            {
                SetModulation(false);   // Switch Modulation off
                return true;
            }
            string cmd = String.Format("MOD_TYPE {0}", val);
            Tranceive(cmd);
            return true;
        }
        /// <summary>
        /// Turn on/off modulation
        /// </summary>
        /// <param name="on"></param>
        public bool SetModulation(bool on)
        {
            string cmd = on ? "MODON" : "MODOFF";
            Tranceive(cmd);
            return true;
        }
        /// <summary>
        /// Switches the output RF on or off
        /// </summary>
        /// <param name="on"></param>
        public bool SetOutput(bool on)
        {
            string cmd = on ? "RFON" : "RFOFF";
            Tranceive(cmd);
            return true;
        }
        
        /// <summary>
        /// Sets the RF level of the output
        /// </summary>
        /// <param name="level">RF level in dBm</param>
        public bool SetLevel(float level)
        {
            string cmd = String.Format("DBMLEV {0}", level);
            Tranceive(cmd);
            return true;
        }
        #endregion // Public Interface

        #region Private Functions
        #endregion  // Private Functions

        #region Internal Functions
        string Tranceive(string cmd, int timeout=50)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return null;
            // A line feed is appended when missing, so every command is terminated.
            if (cmd[cmd.Length-1] != '\n') cmd += "\n";
            int portId = -1;
            try
            {
                // Port.Open is given 100, and only a positive id counts as opened.
                if ((portId = Port.Open(PortType, PortAddress, 100)) > 0)
                {
                    Port.Config(portId, string.Format("{0},n,8,1", 9600));
                    byte[] bytesCmd = UTF8Encoding.UTF8.GetBytes(cmd);
                    Port.Write(portId, bytesCmd);
                    byte[] buff = new byte[1];
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                    {
                        int rd = 0;
                        // Reads one byte at a time; a read returning 0 or less ends the loop and
                        // yields null.
                        while ((rd = Port.Read(portId, ref buff, timeout)) > 0)
                        {
                            ms.Write(buff, 0, rd);
                            if (buff[0] == 0x0A)
                            {
                                // The returned string still ends with the line feed, which callers
                                // trim where needed.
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
                // Closing in finally releases the port on every return path and on exceptions.
                if (portId > 0) Port.Close(portId);
            }
        }
        #endregion // Private and Internal Functions

        #region Public Types
        public enum Mode
        {
            /// <summary>
            /// Ordinal order matters because SetModulationMode sends the numeric value.
            /// </summary>
            None,
            FM_INT_400HZ,
            FM_INT_1000HZ,
            FM_EXT,
            PM_INT_400HZ,
            PM_INT_1000HZ,
            PM_EXT,
            AM_INT_400HZ,
            AM_INT_1000HZ,
            AM_EXT,
        }
        #endregion // Public Types

        #region Public Properties
        public Type PortType { get; set; }
        public string PortAddress { get; set; }
        #endregion // Public Properties
    }
}
