/*
 * Talks to a dew point transmitter at 19200 8N1 using commands that end in a carriage return.
 * Every public method sends one command through Tranceive, which opens the port, writes, collects
 * bytes until a given number of CR characters has arrived, and closes the port again; it returns
 * null on any failure. The callers then pick the answer out of that raw text: a labelled line for
 * the serial number, a float for the frost point, four digit flags for the status, and an expected
 * word to confirm format and unit changes.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.DewPointSensor
{
    public class DMT152
    {
        /// <summary>
        /// Holds the four single-digit flags taken, in this order, from the first four characters
        /// of the STAT reply.
        /// </summary>
        public class Stat
        {
            public int Purge { get; set; }
            public int OutFrozen { get; set; }
            public int Settling { get; set; }
            public int Status { get; set; }
            
        }

        public Type PortType { get; set; }
        public string PortAddress { get; set; }

        public DMT152(Type portType, string portAddress)
        {
            PortType = portType;
            PortAddress = portAddress;
        }

        /// <summary>
        /// Identification succeeds whenever a serial number line can be found in the reply to "?".
        /// </summary>
        public bool Identify()
        {
            var serial = ReadSerial();
            return serial != null;
        }

        /// <summary>
        /// "?" is answered with many lines, so the read waits for 19 CRs instead of one. The last
        /// line containing "Serial number" is used, and the text after its first colon is trimmed.
        /// With no colon, IndexOf gives -1, so the whole line is returned trimmed.
        /// </summary>
        public string ReadSerial()
        {
            var res = Tranceive("?", 2000, 19);

            if (res != null)
            {
                var serialLine = res.Split('\r', '\n').Where(l => l.Contains("Serial number")).LastOrDefault();
                if(serialLine != null)
                {
                    return serialLine.Substring(serialLine.IndexOf(":") + 1).Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// The whole reply, CR included, is handed to the parse helper and its value is returned as
        /// is. Only a missing reply gives null.
        /// </summary>
        public float? ReadFrostPoint()
        {
            var res = Tranceive("SEND 0", 2000);

            if (res != null)
            {
                return StringHelper.TryParseFloatNaN(res);
            }
            return null;
        }

        /// <summary>
        /// Reads the digits at positions 0 to 3, so a reply starting "0010" gives Purge 0,
        /// OutFrozen 0, Settling 1 and Status 0. All four must parse, or null is returned.
        /// </summary>
        public Stat ReadStatus()
        {
            var res = Tranceive("STAT", 2000);
            if(res != null)
            {
                int purge = 0;
                int outFrozen = 0;
                int settling = 0;
                int status = 0;

                if( int.TryParse(res.Substring(0, 1), out purge) &
                    int.TryParse(res.Substring(1, 1), out outFrozen) &
                    int.TryParse(res.Substring(2, 1), out settling) &
                    int.TryParse(res.Substring(3, 1), out status))
                {
                    return new Stat()
                    {
                        Purge = purge,
                        OutFrozen = outFrozen,
                        Settling = settling,
                        Status = status
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Success is judged only by "OK" appearing anywhere in the reply.
        /// </summary>
        public bool SetFormat()
        {
            var res = Tranceive("FORM 4.2 TDF #r", 2000);

            return res != null && res.Contains("OK");
        }

        /// <summary>
        /// Success needs the word "Metric" in the reply to "UNIT m".
        /// </summary>
        public bool SetUnit()
        {
            var res = Tranceive("UNIT m", 2000);
            return res != null && res.Contains("Metric");
        }

        /// <summary>
        /// endCharCount sets how many CR bytes end the reply; with the default of 1, the first CR
        /// ends it and stays in the returned text. A timeout before the count is reached gives
        /// null, and whatever was read is discarded.
        /// </summary>
        private string Tranceive(string cmd, int timeout, int endCharCount = 1)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return null;

            // A CR is appended only when the command lacks one.
            if (cmd[cmd.Length - 1] != '\r') cmd += "\r";

            var handle = -1;

            try
            {
                if ((handle = Port.Open(PortType, PortAddress, 100)) > 0)
                {
                    Port.Config(handle, $"{19200},n,8,1");

                    var sendData = Encoding.UTF8.GetBytes(cmd);
                    Port.Write(handle, sendData);

                    byte[] readByte = new byte[1];
                    int lineBreakCnt = 0;
                    using (var readMs = new MemoryStream())
                    {
                        int readLen = 0;
                        while ((readLen = Port.Read(handle, ref readByte, timeout)) > 0)
                        {
                            readMs.Write(readByte, 0, readLen);

                            if (readByte[0] == 0x0D) // \r
                            {
                                lineBreakCnt++;
                                if (lineBreakCnt == endCharCount)
                                {
                                    string receivedData = Encoding.UTF8.GetString(readMs.ToArray());
                                    return receivedData;
                                }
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
