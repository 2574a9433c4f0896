/*
 * Drives a flash programmer with text commands that end in a CR; its replies end at a '>' prompt.
 * Plain commands go through Tranceive at 19200 baud. Configuration uploads use
 * TranceiveConfigFile, which waits for "Now loading..." before writing the file bytes. Hex uploads
 * use TranceiveHex, which first switches both sides to 115200 baud and sends the device back to
 * 19200 in finally. All three open the port with RTS, pause 500 ms, read through the two ReadUntil
 * helpers and close the port afterwards. The parsing methods pick their fields out of the third
 * non-empty line of a reply.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using wDevicePortable.PortDriver;

namespace wExtDriverPortable.Flashmaster
{
    public class PGFP5
    {
        public Type PortType { get; set; }

        public string PortAddress { get; set; }

        public PGFP5(Type portType, string portAddress)
        {
            PortType = portType;
            PortAddress = portAddress;
        }

        /// <summary>
        /// Any reply that reaches the '&gt;' prompt within 500 ms counts as identified.
        /// </summary>
        public bool Identify()
        {
            return Tranceive("ver", 500) != null;
        }

        /// <summary>
        /// result receives the raw reply, or null, so callers can inspect it. The 20 s timeout
        /// applies to each byte read while the operation runs.
        /// </summary>
        public bool EraseProgram(out string result)
        {
            result = Tranceive("ep", 20000);

            return result != null && result.Contains("Erase,Program operation finished");
        }

        /// <summary>
        /// Needs at least six non-empty CRLF-separated lines, with exactly four space-separated
        /// fields on the third. For example, "A1 C2 1234 ABCD" gives Area A1, Controller C2 and the
        /// two checksums in order. Any other shape returns null.
        /// </summary>
        public PRMInformation ReadPRMInfos()
        {
            var res = Tranceive("prm", 500);
            if (!string.IsNullOrEmpty(res))
            {
                var lines = res.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                if (lines.Length >= 6)
                {
                    var parts = lines[2].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    if (parts.Length == 4)
                    {
                        return new PRMInformation()
                        {
                            Area = parts[0],
                            Controller = parts[1],
                            PR5Checksum = parts[2],
                            ESFChecksum = parts[3]
                        };
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Once six lines are present, an object is returned even if the third line does not match.
        /// Four fields fill Area, FileName, Range and Checksum, and six fields add Date and Time at
        /// positions 2 and 3. Five or more than six fields set only Area and FileName, and fewer
        /// than four leave every field null.
        /// </summary>
        public FileInformation ReadFiles()
        {
            var res = Tranceive("files", 500);
            if (!string.IsNullOrEmpty(res))
            {
                var lines = res.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                if (lines.Length >= 6)
                {
                    var parts = lines[2].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    var info = new FileInformation();

                    if (parts.Length >= 4)
                    {
                        info.Area = parts[0];
                        info.FileName = parts[1];

                        if (parts.Length == 4)
                        {
                            info.Range = parts[2];
                            info.Checksum = parts[3];
                        }
                        else if (parts.Length == 6)
                        {
                            info.Date = parts[2];
                            info.Time = parts[3];
                            info.Range = parts[4];
                            info.Checksum = parts[5];
                        }
                    }
                    return info;
                }
            }
            return null;
        }

        /// <summary>
        /// Success is "PASS" anywhere in the text read up to the final prompt.
        /// </summary>
        public bool UploadPR5(byte[] data)
        {
            var res = TranceiveConfigFile("downprm", data, 1000);
            return res != null && res.Contains("PASS");
        }

        public bool UploadESF(byte[] data)
        {
            var res = TranceiveConfigFile("downset", data, 1000);
            return res != null && res.Contains("PASS");
        }

        /// <summary>
        /// name goes into the load command unchanged.
        /// </summary>
        public bool UploadHEX(string name, byte[] data)
        {
            var res = TranceiveHex(name, data, 1000);
            return res != null && res.Contains("PASS");
        }

        protected string Tranceive(string cmd, int timeout)
        {
            if (string.IsNullOrWhiteSpace(cmd)) return null;

            if (cmd[cmd.Length - 1] != '\r') cmd += "\r";

            var handle = -1;

            try
            {
                if ((handle = Port.Open(PortType, PortAddress, 100)) > 0)
                {
                    Port.Config(handle, $"{19200},n,8,1,RTS");
                    // The half-second pause follows port configuration and comes before anything
                    // is written. The returned text runs up to and including '>', or is null.
                    Task.Delay(500).Wait();

                    var sendData = Encoding.UTF8.GetBytes(cmd);
                    Port.Write(handle, sendData);

                    var receivedData = ReadUntil(handle, '>', timeout);
                    return receivedData;
                }
                return null;
            }
            catch { return null; }
            finally { if (handle > 0) Port.Close(handle); }
        }

        /// <summary>
        /// First asks the device for 115200 baud and waits for the echo "115200". It then
        /// reconfigures the local port to match, sends the load command with name, waits for "Now
        /// loading...", writes data and reads up to '&gt;'. Without the echo, null is returned and
        /// nothing is loaded.
        /// </summary>
        private string TranceiveHex(string name, byte[] data, int timeout)
        {
            var handle = -1;

            try
            {
                if ((handle = Port.Open(PortType, PortAddress, 100)) > 0)
                {
                    Port.Config(handle, $"{19200},n,8,1,RTS");
                    Task.Delay(500).Wait();

                    var cmd = $"brt 115200\r";
                    var sendData = Encoding.UTF8.GetBytes(cmd);
                    Port.Write(handle, sendData);

                    if (ReadUntil(handle, "115200", 1000) != null)
                    {
                        Port.Config(handle, $"{115200},n,8,1,RTS");
                        Task.Delay(500).Wait();

                        cmd = $"lod fname={name}\r";
                        sendData = Encoding.UTF8.GetBytes(cmd);
                        Port.Write(handle, sendData);

                        // This wait's result is not checked; data is written afterwards either
                        // way.
                        ReadUntil(handle, "Now loading...", 2000);
                        Task.Delay(100).Wait();

                        Port.Write(handle, data);
                        Task.Delay(500).Wait();

                        var receivedData = ReadUntil(handle, '>', timeout);
                        return receivedData;
                    }
                }
                
                return null;
            }
            catch { return null; }
            finally 
            {
                if (handle > 0)
                {
                    // This runs whenever the port opened, whatever happened above, so later
                    // 19200-baud calls find the device at that rate. The local port is not
                    // reconfigured first, so the command goes out at whichever rate is active.
                    var cmd = $"brt 19200\r";
                    var sendData = Encoding.UTF8.GetBytes(cmd);
                    Port.Write(handle, sendData);

                    Port.Close(handle);
                }
                
            }
        }

        /// <summary>
        /// Stays at 19200. It returns null without writing data if "Now loading..." does not show
        /// within 500 ms.
        /// </summary>
        protected string TranceiveConfigFile(string cmd, byte[] data, int timeout)
        {
            if (cmd[cmd.Length - 1] != '\r') cmd += "\r";

            var handle = -1;

            try
            {
                if ((handle = Port.Open(PortType, PortAddress, 100)) > 0)
                {
                    Port.Config(handle, $"{19200},n,8,1,RTS");
                    Task.Delay(500).Wait();

                    var sendData = Encoding.UTF8.GetBytes(cmd);
                    Port.Write(handle, sendData);

                    if (ReadUntil(handle, "Now loading...", 500) != null)
                    {
                        Task.Delay(100).Wait();

                        Port.Write(handle, data);
                        Task.Delay(500).Wait();

                        var receivedData = ReadUntil(handle, '>', timeout);
                        return receivedData;
                    }
                }

                return null;
            }
            catch { return null; }
            finally { if (handle > 0) Port.Close(handle); }
        }

        /// <summary>
        /// Reads one byte per call, each with the full timeout. It returns everything up to and
        /// including the first byte equal to endChar, decoded as UTF-8. A timeout returns null and
        /// drops what was read.
        /// </summary>
        private string ReadUntil(int handle, char endChar, int timeout)
        {
            try
            {
                byte[] readByte = new byte[1];
                using (var readMs = new MemoryStream())
                {
                    while (Port.Read(handle, ref readByte, timeout) > 0)
                    {
                        readMs.Write(readByte, 0, 1);

                        if (readByte[0] == endChar)
                        {
                            var receivedData = Encoding.UTF8.GetString(readMs.ToArray());
                            return receivedData;
                        }
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads up to each character of searchStr in turn and joins the pieces; the result must
        /// end with searchStr. For "115200" after "xx", the reads return "xx1", "1", "5", "2", "0",
        /// "0". A timed-out piece is skipped, so the failure shows only in the final check.
        /// </summary>
        private string ReadUntil(int handle, string searchStr, int timeout)
        {
            try
            {
                StringBuilder sb = new StringBuilder();

                foreach (var c in searchStr)
                {
                    var str = ReadUntil(handle, c, timeout);
                    if(str != null) sb.Append(str);
                }

                var endText = sb.ToString();

                if (endText.EndsWith(searchStr)) return endText;

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// All values are kept as the raw text tokens from the reply.
        /// </summary>
        public class PRMInformation
        {
            public string Area { get; set; }
            public string Controller { get; set; }
            public string PR5Checksum { get; set; }
            public string ESFChecksum { get; set; }
        }

        /// <summary>
        /// Date and Time stay null when the listing line has four fields.
        /// </summary>
        public class FileInformation
        {
            public string Area { get; set; }
            public string FileName { get; set; }
            public string Date { get; set; }
            public string Time { get; set; }
            public string Range { get; set; }
            public string Checksum { get; set; }
        }
    }
}
