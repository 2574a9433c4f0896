/*
 * Controls a humidity generator over the port driver with text commands at 9600 baud, 7 data bits,
 * no parity and one stop bit, opening and closing the port for each exchange in Tranceive. Start
 * and Stop send a command, wait, and poll "?RUN" for "1" or "0", trying up to three times. The
 * three setpoint setters send a value with two decimals, wait three seconds and confirm it by
 * reading "?SP" and comparing one comma-separated field within 0.1. ReadCurrentValues, also used
 * by Identify, parses the "?" reply and is the only writer of Humi and Temp.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.Generator
{
    //Thunder Scientific Corporation

    // Dual Two-Pressure Humidity Generator Developer's Guide
    // 2500 RS-232/RS-485 Dual Two-Pressure Humidity 

    public class Thunder2500
    {
        public Type PortType { get; set; }
        public string PortAddress { get; set; }
        /// <summary>
        /// Hold the first and sixth fields of the last "?" reply that had at least six fields; a
        /// shorter or missing reply leaves them unchanged.
        /// </summary>
        public float Humi { get; private set; }
        public float Temp { get; private set; }

        public Thunder2500(Type portType, string portAddress)
        {
            this.PortType = portType;
            this.PortAddress = portAddress;
        }

        public bool Start()
        {
            // Three attempts, each checked 3 s after sending with a 10 s pause on failure, so a
            // generator that never reports running blocks for about 39 s plus read timeouts; the
            // pause also runs after the last attempt.
            int retry = 3;
            do
            {
                Tranceive("RUN");
                System.Threading.Tasks.Task.Delay(3000).Wait();
                string read = Tranceive("?RUN");
                // Trim removes the trailing carriage return, so only a reply of exactly "1" counts
                // as running.
                if (!String.IsNullOrWhiteSpace(read) && read.Trim().Equals("1"))
                {
                    return true;
                }
                retry--;
                System.Threading.Tasks.Task.Delay(10000).Wait();

            } while (retry > 0);

            return false;
        }

        public bool Stop()
        {
            // Same pattern with a 20 s pause, about 69 s in the worst case, and "0" as the stopped
            // answer.
            int retry = 3;
            do
            {
                Tranceive("STOP");
                System.Threading.Tasks.Task.Delay(3000).Wait();
                string read = Tranceive("?RUN");
                if (!String.IsNullOrWhiteSpace(read) && read.Trim().Equals("0"))
                {
                    return true;
                }
                retry--;
                System.Threading.Tasks.Task.Delay(20000).Wait();

            } while (retry > 0);

            return false;
        }
        
        //Humidity (Frost/Dew point)
        public bool SetHumi(float setpoint)
        {
            // The "0.00" format uses the current culture, e.g. 21.5 is sent as "R2=21.50"; the
            // reply to the set command is ignored and success is judged only by the readback.
            Tranceive($"R2={setpoint:0.00}");
            System.Threading.Tasks.Task.Delay(3000).Wait();
            string read = Tranceive("?SP");
            if (!String.IsNullOrWhiteSpace(read))
            {
                //SP1=hmcs;SP2base_a;SP3base_b;SP4=tsc;SP5=fs
                var splits = read.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // More than four fields are required; the second field (index 1) is compared here,
                // the fourth in SetTemp and the fifth in SetAirFlow.
                if (splits.Length > 4)
                {
                    var val = StringHelper.TryParseFloatNaN(splits[1].Trim());
                    // An unparseable field gives NaN and any comparison with NaN is false, so the
                    // method returns false; a readback of 21.45 for 21.5 differs by 0.05 and
                    // passes.
                    if (Math.Abs(val - setpoint) < 0.1)
                    {
                        return true;
                    }

                }

            }

            return false;
        }

        //Temperature
        public bool SetTemp(float setpoint)
        {
            Tranceive($"TS={setpoint:0.00}");
            System.Threading.Tasks.Task.Delay(3000).Wait();
            string read = Tranceive("?SP");
            if (!String.IsNullOrWhiteSpace(read))
            {
                //SP1=hmcs;SP2base_a;SP3base_b;SP4=tsc;SP5=fs
                var splits = read.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (splits.Length > 4)
                {
                    var val = StringHelper.TryParseFloatNaN(splits[3].Trim());
                    if (Math.Abs(val - setpoint) < 0.1)
                    {
                        return true;
                    }

                }
            }

            return false;
        }

        //FLOWRATE (FS)
        public bool SetAirFlow(float setpoint)
        {
            Tranceive($"FS={setpoint:0.00}");
            System.Threading.Tasks.Task.Delay(3000).Wait();
            string read = Tranceive("?SP");
            if (!String.IsNullOrWhiteSpace(read))
            {
                //SP1=hmcs;SP2base_a;SP3base_b;SP4=tsc;SP5=fs
                var splits = read.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (splits.Length > 4)
                {
                    var val = StringHelper.TryParseFloatNaN(splits[4].Trim());
                    if (Math.Abs(val - setpoint) < 0.1)
                    {
                        return true;
                    }

                }
            }

            return false;
        }

        public bool Identify()
        {
            // Identify also refreshes Humi and Temp as a side effect.
            return ReadCurrentValues();
        }

        public bool ReadCurrentValues()
        {
            //^RH=-98.85,^T1=19.00,^T2=39.47,^T3=9.46,^FR=0.00,^TC=39.47<CR><LF>
            string read = Tranceive("?");
            if (!String.IsNullOrWhiteSpace(read))
            {
                //^RH=-98.85,^T1=19.00,^T2=39.47,^T3=9.46,^FR=0.00,^TC=39.47
                var splits = read.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (splits.Length >= 6)
                {
                    // Takes the text after the first '=', e.g. "^RH=-98.85" gives "-98.85";
                    // without '=' IndexOf returns -1 and the whole field is parsed.
                    Humi = StringHelper.TryParseFloatNaN(splits[0].Substring(splits[0].IndexOf('=') + 1).Trim());
                    // Trim strips the carriage return that ends the reply, which sits at the end
                    // of this sixth field.
                    Temp = StringHelper.TryParseFloatNaN(splits[5].Substring(splits[5].IndexOf('=') + 1).Trim());
                    return true;
                }
            }

            return false;
        }

        //Write
        private string Tranceive(string cmd, int timeout = 2000)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return null;
            if (cmd[cmd.Length - 1] != '\r')
            {
                cmd += "\r";
            }

            int port = -1;
            try
            {
                if ((port = wDevicePortable.PortDriver.Port.Open(this.PortType, this.PortAddress, 100)) > 0)
                {
                    // 7 data bits with no parity, unlike the 8-bit setting in the other generator
                    // classes here.
                    wDevicePortable.PortDriver.Port.Config(port, $"{9600},n,7,1");
                    var cmdBytes = System.Text.Encoding.UTF8.GetBytes(cmd);
                    //Write command
                    wDevicePortable.PortDriver.Port.Write(port, cmdBytes);
                    byte[] buffer = new byte[1];
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                    {
                        int bytesRead = 0;
                        // Each per-byte read waits up to timeout, 2000 ms by default; a read
                        // returning 0 or less ends the exchange with null.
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
                // Exceptions become null, which every caller treats as a failed step.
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
