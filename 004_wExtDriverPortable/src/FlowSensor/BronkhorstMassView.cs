/*
 * Queries a flow meter at 38400 8N1 by sending fixed hex-text frames prefixed with ':'. Tranceive
 * appends CRLF, opens the port for one exchange, collects bytes up to the first LF and closes the
 * port, giving null when anything fails. Each reader then cuts fixed positions from that hex text
 * and turns them into a percentage, a big-endian float or a zero-stripped string.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using wDevicePortable.PortDriver;


namespace wExtDriverPortable.FlowSensor
{
    public class BronkhorstMassView
    {
        public Type PortType { get; set; }

        public string PortAddress { get; set; }

        public BronkhorstMassView(Type portType, string portAddress)
        {
            PortType = portType;
            PortAddress = portAddress;
        }

        /// <summary>
        /// Four hex digits starting at index 11 form an integer that is multiplied by 100/32000;
        /// "7D00" (32000) yields 100.0. The length check of 15 guarantees those digits exist.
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
        /// The 8 digits at index 11 become four bytes, and they are reversed before BitConverter
        /// reads them, so on a little-endian host "40000000" reads as 2.0.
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
        /// The slice starts at index 13 and excludes the final two characters, the line ending. The
        /// hex pairs become bytes, any 0x00 byte is removed, and the UTF-8 text is right-trimmed;
        /// "5A00" gives "Z".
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
        /// Shares ReadSerial's decoding; only the request frame differs.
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
        /// The reply keeps its closing LF. Null comes back on an open failure, a timeout or an
        /// exception, and a blank command is never sent.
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
                        // Bytes arrive one at a time, each read waiting up to the full timeout; a
                        // read returning 0 or less ends the exchange with null.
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
