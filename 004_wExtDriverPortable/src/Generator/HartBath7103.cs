/*
 * Drives a fluid bath through the port driver with short text commands, one exchange per call.
 * Tranceive opens the port, configures it at Baudrate with 8 data bits, no parity and one stop
 * bit, sends the command ending in a carriage return, collects the reply up to the next carriage
 * return and closes the port again. ReadTemp sends "t" and pulls the number out of a reply that
 * starts with "t:", and Identify passes whenever that yields a number. SetTemp and SetStirSpeed
 * clamp their input, send it without checking the reply and record the clamped value.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.Generator
{
    //Hart Scientific 7103 Fluid Bath

    // Fluid Bath:
    // Set Temperature:,t - θ¿£80.00  t - θ¿99.999 2005-02-11,t - θ¿750  
    // Read Temperature:,t,t:θ¿£80.00C 2005-02-11,t - θ¿80.002 2005-02-11  
    // Fluid Selection:, fluid , fl = TMS1,fl - θ¿80#6 2005-02-11  
    // Set Stirrer Speed:,mo,mo=0  mo=40,mo = 01005-04-14  
    // Identify:,id,7322B 021-006929-0604 2005-07-11,id7322B 006929-06042005-07-11  
    
    // MOdel   : 7103
    // SOftware: 021 - 006929 - 06y 2005 - 07 - 11
    // DEWcal  : 6.04 033056 1.00 "AA" 40DW
    // ComCal  : 6.04 000000 1.00 "AA" 33CC

    public class HartBath7103
    {
        public string Name { get; set; }
        /// <summary>
        /// Starts at -1 and is only written by SetStirSpeed with a value in 0..40, so -1 means no
        /// speed was set through this instance.
        /// </summary>
        public int StirSpeedSetPoint { get; set; }
        public float TempSetpoint { get; set; }
        /// <summary>
        /// Tranceive reads this on every exchange, so a change takes effect at the next command.
        /// </summary>
        public int Baudrate { get; set; }
        public Type PortType { get; set; }
        public string PortAddress { get; set; }
        
        public bool Identify()
        {
            return !float.IsNaN(ReadTemp());
        }

        public HartBath7103(Type portType, string portAddress)
        {
            PortType = portType;
            PortAddress = portAddress;
            Name = "HartBath7103";
            Baudrate = 2400;
            StirSpeedSetPoint = -1;
        }

        public float ReadTemp()
        {
            float result = float.NaN;
            string read = "t";
            string res = Tranceive(read, 1000);
            // A null reply (port not opened, timeout or exception) or one without the "t:" prefix
            // leaves the result NaN.
            if (res != null && res.StartsWith("t:"))
            {
                result = ParseNumber(res);
            }

            return result;
        }

        private float ParseNumber(string value)
        {
            float result = float.NaN;
            var par = GetNumberString(value);
            // float.TryParse writes 0 to result when parsing fails, so a reply such as "t:" with
            // no digits yields 0 rather than NaN.
            float.TryParse(par, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
            return result;
        }

        /// <summary>
        /// Concatenates every digit, '.' and '-' in the reply, so "t: -2.5C" becomes "-2.5". A reply
        /// containing other numbers would merge them into one string.
        /// </summary>
        private string GetNumberString(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var ch in value)
            {
                if (Char.IsDigit(ch) || ch == '.' || ch == '-')
                {
                    sb.Append(ch);
                }
            }

            return sb.ToString();
        }

        public void SetTemp(float value)
        {
            // Clamps to -40..200 before sending, e.g. 250 is sent as "s=200" and -55 as "s=-40".
            value = value < -40 ? -40 : value;
            value = value > 200 ? 200 : value;

            // Invariant culture keeps '.' as the decimal separator, so 80.5 goes out as "s=80.5"
            // on any machine.
            string set = "s=" + value.ToString(CultureInfo.InvariantCulture);
            Tranceive(set, 1000);
            // Recorded after the exchange whether or not the bath answered.
            TempSetpoint = value;
        }

        public void SetStirSpeed(int value)
        {
            // Clamps to 0..40, e.g. 55 is sent as "mo=40".
            value = value < 0 ? 0 : value;
            value = value > 40 ? 40 : value;

            string set = "mo=" + value.ToString();
            Tranceive(set, 1000);
            StirSpeedSetPoint = value;
        }
        private string Tranceive(string cmd, int timeout)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return null;
            if (cmd[cmd.Length - 1] != '\r')
            {
                cmd += "\r";
            }

            // Stays -1 unless Open returns a positive handle, so finally only closes a port that
            // was opened.
            int port = -1;
            try
            {
                if ((port = wDevicePortable.PortDriver.Port.Open(this.PortType, this.PortAddress, 100)) > 0)
                {
                    wDevicePortable.PortDriver.Port.Config(port, $"{Baudrate},n,8,1");
                    var cmdBytes = System.Text.Encoding.UTF8.GetBytes(cmd);
                    //Write command
                    wDevicePortable.PortDriver.Port.Write(port, cmdBytes);

                    // With a one-byte buffer each Read yields at most one byte, so buffer[0] is
                    // the byte just read and the loop stops at the first carriage return (13).
                    byte[] buffer = new byte[1];
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                    {
                        int bytesRead = 0;
                        // Read returning 0 or less, such as on timeout, ends the loop and the
                        // method returns null; a reply cut off before its carriage return is
                        // dropped.
                        while ((bytesRead = wDevicePortable.PortDriver.Port.Read(port, ref buffer, timeout)) > 0)
                        {
                            ms.Write(buffer, 0, bytesRead);

                            if (buffer[0] == 13) //End symbol
                            {
                                // The returned text keeps its trailing carriage return.
                                return System.Text.Encoding.UTF8.GetString(ms.ToArray());
                            }
                        }
                    }
                }

                return null;
            }
            catch
            {
                // Any exception from the port driver becomes a null reply.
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
