/*
 * Driver for a pressure regulator on a 2400 baud, 8N1 serial port, where every command is prefixed
 * with an ESC character. ReadConfigAndMeasurement sends "i" and parses a fixed 39-byte reply. The
 * setters clamp their argument, format it as fixed-width digits and send it without reading any
 * answer. Each exchange opens the port, configures it and closes it in finally.
 */
using System;
using System.Linq;
using System.Text;

using wDevicePortable.PortDriver;

namespace wExtDriverPortable.PressureRegulator
{
    public class Regtronic
    {
        public Type PortType { get; set; }
        public string PortAddress { get; set; }

        public Regtronic(Type portType, string portAddress)
        {
            this.PortType = portType;
            this.PortAddress = portAddress;
        }

        public bool Identify()
        {
            // The device counts as present only when the "i" query gets a well-formed reply.
            if (this.ReadConfigAndMeasurement() == null)
            {
                return false;
            }
            return true;
        }

        public RegtronicConfig ReadConfigAndMeasurement()
        {
            // The reply must arrive as exactly 39 bytes within the timeout and begin with ESC.
            // Pressure is taken from the five digits at index 2-6, and the dead band from the
            // three at index 8-10.
            string ret = Tranceive("i", 2000, 39);
            if (ret is not null && ret[0] == '\u001B')
            {
                return new RegtronicConfig()
                {
                    Pressure = int.Parse(ret.Substring(2, 5)),
                    DeadBand = int.Parse(ret.Substring(8, 3)),
                };
            }
            return null;
        }

        public void SetPressure(int mbar)
        {
            // Clamped to 0-10000 mbar and zero-padded to five digits, so 2500 goes out as ESC
            // followed by "P02500".
            mbar = Math.Max(mbar, 0);
            mbar = Math.Min(mbar, 10000);

            string cmd = string.Format("P{0:00000}", mbar);
            Tranceive(cmd, 0, 0);
        }

        public void SetDeadBand(int mbar)
        {
            // Clamped to 10-100 mbar and padded to three digits, so 5 is sent as "b010".
            mbar = Math.Max(mbar, 10);
            mbar = Math.Min(mbar, 100);

            string cmd = string.Format("b{0:000}", mbar);
            Tranceive(cmd, 0, 0);
        }

        /// <summary>
        /// With a readCount of zero it only sends and returns null. Otherwise the reply counts only
        /// if Port.Read returns exactly readCount bytes. Exceptions are swallowed into null.
        /// </summary>
        private string Tranceive(string cmd, int timeout, int readCount)
        {
            if (string.IsNullOrWhiteSpace(cmd))
            {
                return null;
            }

            if (cmd[0] != '\u001B')
            {
                cmd = string.Format("{0}{1}", '\u001B', cmd);
            }


            int port = -1;
            try
            {
                if ((port = Port.Open(this.PortType, this.PortAddress, 100)) > 0)
                {
                    Port.Config(port, $"{2400},n,8,1");
                    byte[] buffer = Encoding.UTF8.GetBytes(cmd);
                    Port.Write(port, buffer);

                    if (readCount > 0)
                    {
                        byte[] receiveBuffer = new byte[readCount];
                        if (Port.Read(port, ref receiveBuffer, timeout) == readCount)
                        {
                            return Encoding.UTF8.GetString(receiveBuffer);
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

        public class RegtronicConfig
        {
            public int Pressure { get; set; }
            public int DeadBand { get; set; }
        }
    }
}
