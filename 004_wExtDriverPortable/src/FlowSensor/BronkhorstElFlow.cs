/*
 * Queries a flow instrument at 38400 8N1 using fixed hex-text request frames that begin with ':'.
 * Each public method sends its frame through Tranceive, which adds CRLF, opens the port, reads
 * until LF and closes the port, returning null on failure. The methods then slice fixed character
 * positions out of the hex reply. They return a 4-digit value scaled to percent, an 8-digit value
 * read as a float, or a run of hex byte pairs turned into text.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using wDevicePortable.PortDriver;


namespace wExtDriverPortable.FlowSensor
{
    public class BronkhorstElFlow
    {
        public Type PortType { get; set; }

        public string PortAddress { get; set; }

        public BronkhorstElFlow(Type portType, string portAddress)
        {
            PortType = portType;
            PortAddress = portAddress;
        }

        /// <summary>
        /// Reply characters 11 to 14 are read as a hex integer and scaled by 100/32000, so "3E80"
        /// (16000) gives 50.0. A length of 15 is the least that holds those four characters.
        /// </summary>
        public float? ReadFlow()
        {
            var cmd = ":06" + "8004" + "01" + "21" + "0120";

            var res = Tranceive(cmd, 1000);

            if (res != null && res.Length >= 15)
            {
                return Convert.ToInt32(res.Substring(10 + 1, 4), 16) / 32000F * 100F;
            }
            return null;
        }

        /// <summary>
        /// Eight hex digits from position 11 become four bytes. Reversing them lets BitConverter on
        /// a little-endian host treat the first pair as the most significant byte, so "3F800000"
        /// gives 1.0.
        /// </summary>
        public float? ReadCapacity100Percent()
        {
            var cmd = ":06" + "8004" + "01" + "4D" + "014D";

            var res = Tranceive(cmd, 1000);

            if (res != null && res.Length >= 19)
            {
                var hex = res.Substring(10 + 1, 8);
                var arr = Enumerable.Range(0, hex.Length / 2).Select(x => Convert.ToByte(hex.Substring(x * 2, 2), 16)).ToArray();
                Array.Reverse(arr);
                var value = BitConverter.ToSingle(arr, 0);
                return value;
            }
            return null;
        }

        /// <summary>
        /// Takes the hex from position 13 up to the last two characters, the CRLF. Pairs become
        /// bytes, zero bytes are dropped, and the rest is decoded as UTF-8 with trailing spaces
        /// trimmed, so "41420020" gives "AB". An odd last digit is ignored.
        /// </summary>
        public string ReadSerial()
        {
            var cmd = ":07" + "8004" + "71" + "6371" + "6300";

            var res = Tranceive(cmd, 1000);


            if (res != null && res.Length >= 14)
            {
                var hex = res.Substring(13, res.Length - 13 - 2);
                var arr = Enumerable.Range(0, hex.Length / 2).Select(x => Convert.ToByte(hex.Substring(x * 2, 2), 16)).Where(b => b != 0x00).ToArray();

                var value = Encoding.UTF8.GetString(arr).TrimEnd();
                return value;
            }
            return null;
        }

        /// <summary>
        /// Decodes the reply exactly as ReadSerial does; only the request frame differs.
        /// </summary>
        public string ReadBHTModel()
        {
            var cmd = ":07" + "0304" + "71" + "6271" + "6200";

            var res = Tranceive(cmd, 1000);


            if (res != null && res.Length >= 14)
            {
                var hex = res.Substring(13, res.Length - 13 - 2);
                var arr = Enumerable.Range(0, hex.Length / 2).Select(x => Convert.ToByte(hex.Substring(x * 2, 2), 16)).Where(b => b != 0x00).ToArray();

                var value = Encoding.UTF8.GetString(arr).TrimEnd();
                return value;
            }
            return null;
        }

        /// <summary>
        /// Returns the reply up to and including the first LF, or null on an open failure, a
        /// timeout or an exception.
        /// </summary>
        private string Tranceive(string cmd, int timeout)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return null;

            // The command is always terminated with "\r\n", whatever the host OS.
            if (!cmd.EndsWith("\r\n")) cmd += "\r\n";

            var handle = -1;

            try
            {
                if ((handle = Port.Open(PortType, PortAddress, 100)) > 0)
                {
                    Port.Config(handle, "38400,n,8,1");

                    var sendData = Encoding.UTF8.GetBytes(cmd);
                    Port.Write(handle, sendData);

                    byte[] readByte = new byte[1];
                    using (var readMs = new MemoryStream())
                    {
                        int readLen = 0;
                        // Each single-byte read gets the full timeout, so a slow but steady reply
                        // is not cut off.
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
