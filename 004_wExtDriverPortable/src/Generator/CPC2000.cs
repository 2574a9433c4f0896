using System;
using System.ComponentModel.Design;
using System.Linq;
using System.Text;
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.Generator
{
    /// <summary>
    /// Pressure controller driven by text commands at 9600 8N1. The port is opened and closed
    /// around every command.
    /// </summary>
    public class CPC2000
    {
        // :2 :ennn PCU address (0=broadcast... 31). Factory default=0
        
        // :e p Run/Standby state(p= r/s)
        // :m p Function (p= 0...f)
        // :m@ CPC current function output
        
        // :p x Set pressure units (x = p/k/m/i)
        // :p? Pressure units
        // :p? Reading in selected units
        // :pj? CPC reading in SI (kPa gauge) units, i.e. unmodified readings.

        // :p? xxxx SSSS = Reading in selected units
        // :pj? xxxx SSSS M(E^a) Reading in SI units (unmodified)
        // :p? -----; = Gauge not measuring
        // :p? .... = Pressure Armed
        // :p? ++++ = Reading too high in selected units
        // :p? ---- = Reading too low in selected units
        // :pj? ++++ = Reading too high in SI units
        // :pj? ---- = Reading too low in SI units
        // :ps Display pressure source (max=Display the pressure transducer with highest range;
        // ___________________________ min=Display the pressure transducer with lowest range;
        // ___________________________auto=Display the pressure transducer that gives the most precise reading)
        // :g? Status bar (The bar indicates the percentage of the range that is being used.)
        // :mx Controlled/Measure (x = c/m)
        // :pr xxxx Preset pressure (xxxx = 0 - range max.) €Ÿ
        // :ps xxx Sensitivity (xxx = 2 - 999) €
        // :sp xxx Eighth stage Sensitivity (xxx = 2 - 999) €

        // RS232 is only supported on TCP bridge

        public Type PortType { get; set; }

        public string PortAddress { get; set; }

        public CPC2000(Type portType,  string portAddress)
        {
            this.PortType = portType;
            this.PortAddress = portAddress;
        }

        public bool Identify()
        {
            // Any non-blank reply to ":o 0" within 250 ms counts as the device being present.
            return !String.IsNullOrWhiteSpace(Tranceive(":o 0", 250));
        }

        public float ReadPressure()
        {
            float result = float.NaN;
            string resp = Tranceive(":pj?"); //Pressure in SI units
            if (!String.IsNullOrEmpty(resp))
            {
                // The reply is expected to carry a four-character prefix, with the value running
                // up to the ';' or the end of the reply.
                resp = resp.Length > 4 ? resp.Substring(4) : string.Empty;
                int semi = resp.IndexOf(';');
                resp = (semi >= 0 ? resp.Substring(0, semi) : resp).Trim();
                result = StringHelper.TryParseFloatNaN(resp);
            }

            return result;
        }

        public bool Vent()
        {
            // Vent mode is sent first; because of short-circuit &&, ":swm z" is sent only if ":swm
            // v" got a reply.
            return !String.IsNullOrWhiteSpace(Tranceive(":swm v")) && !String.IsNullOrWhiteSpace(Tranceive(":swm z"));
        }

        public bool SetPressure(float press)
        {
            // The preset is sent in tenths, rounded to even: 1.25 becomes 12.5, which becomes 12.
            // Sensitivity 100 is sent only after the preset is answered.
            return !String.IsNullOrWhiteSpace(Tranceive($":pr {Convert.ToInt32(press * 10)}")) && !String.IsNullOrWhiteSpace(Tranceive(":ps 100"));
        }

        //Tranceive = Emit command & receive answer
        private string Tranceive(string cmd, int timeout = 500)
        {
            // Returns null on a blank command, a failed open, a timeout before CR, or any
            // exception. The finally block closes the port on every path. Replies include the
            // trailing CR.
            if (string.IsNullOrWhiteSpace(cmd)) return null;
            if (cmd[cmd.Length - 1] != '\r')
            {
                cmd += "\r";
            }

            int port = -1;
            try
            {
                // A handle of 0 or below means the open failed.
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
