/*
 * Talks to a TCP server, called the interface in this code, with short text commands, and through
 * it reads and writes devices addressed by serial and net id. Connect opens one socket, reads the
 * greeting into InterfaceInfos, and each later command goes through Tranceive, which sends a line
 * and gathers the reply until a $RES: or $ERROR marker or a timeout. Most device operations send a
 * selection command naming the device, a g-command, its read, write or clear commands, usually a
 * closing p, and then DEFAULT_SETUP_STRING. Binary data travels as hex text, and replies are
 * parsed from lines starting with '.' that carry data after a colon. For a loopback address,
 * firmware and log files are reached on the local disk under Decode.DecoderPath instead of over
 * the socket. The socket, InterfaceInfos and _lastClose are shared mutable fields, and no method
 * here locks them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using JaldaTro.Model;

namespace JaldaTro
{
    /// <summary>
    /// Each instance owns at most one socket. Call Connect before any other operation, because
    /// Tranceive dereferences the socket without a check and throws when none is open. Disconnect
    /// sends the exit command and releases the socket.
    /// </summary>
    public class FG2
    {
        /// <summary>
        /// Used by the single-argument constructor.
        /// </summary>
        public static readonly int DEFAULT_PORT = 8766;

        /// <summary>
        /// Sent before each hello listing and at the end of each device operation; the device
        /// methods' own comments call the state it sets IDLE mode.
        /// </summary>
        private static readonly string DEFAULT_SETUP_STRING = "s7 0 $1 $0";

        /// <summary>
        /// InternalConnect sleeps before a new connect only when fewer than this many milliseconds
        /// have passed since _lastClose.
        /// </summary>
        private const int _CONNECT_CLOSE_DELAY_MS = 2000;
        /// <summary>
        /// Bounds the non-blocking connect; ConnectToServer turns it into 5,000,000 microseconds
        /// for Poll.
        /// </summary>
        private const int _CONNECT_TIMEOUT_MS = 5000;
        /// <summary>
        /// Serves both as the reply timeout for the exit command x and as the limit on waiting for
        /// the peer to close afterward.
        /// </summary>
        private const int _DISCONNECT_TIMEOUT_MS = 5000;

        private readonly string _address;
        private readonly int _port;
        private Socket _client;
        /// <summary>
        /// Environment.TickCount value that InternalConnect compares against
        /// _CONNECT_CLOSE_DELAY_MS.
        /// </summary>
        private int _lastClose;

        public string IPAddress => _address;
        /// <summary>
        /// Set by a successful connect and reset to null when a connect fails; the methods that
        /// need the interface serial return null or false while it is null.
        /// </summary>
        public InterfaceEntry? InterfaceInfos { get; private set; }
        
        #region class TranceiveResult
        /// <summary>
        /// Holds one raw reply and the number found after its $RES: marker. A reply with no $RES
        /// leaves RESCode at 0. The callers test for 1, 3 or -5, so 0 never counts as success.
        /// </summary>
        private class TranceiveResult
        {
            public string Answer { get; set; }
            public int RESCode { get; set; }


            public TranceiveResult(string result)
            {
                Answer = result;

                if (Answer.Contains("$RES"))
                {
                    int resCode;
                    // Keeps everything from $RES: to the end, trims it and strips the tag. A reply
                    // ending in "$RES:1\n" becomes "1" and parses to 1. Any other text after the
                    // number makes TryParse fail and gives -999.
                    if (!int.TryParse(Answer.Substring(Answer.IndexOf("$RES:")).Trim().Replace("$RES:", string.Empty), out resCode))
                    {
                        resCode = -999;
                    }

                    RESCode = resCode;
                }
            }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Creates a new instance of the FlexGate2 class.
        /// </summary>
        /// <param name="addr">The IP address of FlexGate2</param>
        public FG2(string addr, int port)
        {
            _address = addr;
            _port = port;
            // Starting 5000 ms in the past means the first Connect sees an elapsed time above the
            // 2000 ms delay and does not sleep.
            _lastClose = Environment.TickCount - 5000;
        }

        /// <summary>
        /// Creates a new instance of the FlexGate2 class.
        /// </summary>
        /// <param name="addr">The IP address of FlexGate2</param>
        public FG2(string addr) : this(addr, DEFAULT_PORT)
        {
        }
        #endregion

        #region Interface communication
        /// <summary>
        /// Returns true at once if the socket is already connected. Otherwise it succeeds only when
        /// interface information could be read from the greeting or from the i command.
        /// </summary>
        public bool Connect()
        {
            return InternalConnect();
        }

        public void Disconnect()
        {
            InternalDisconnect();
        }

        /// <summary>
        /// Returns the value cached by the last successful connect without sending anything.
        /// </summary>
        public InterfaceEntry? ReadInterfaceInfos()
        {
            return InterfaceInfos;
        }

        /// <summary>
        /// Waits 2000 ms between the setup command and the h query, so each call blocks for at
        /// least two seconds plus the reply time.
        /// </summary>
        public List<HelloEntry> ReadHelloList()
        {
            return GetHelloList(2000);
        }

        public List<HelloLiveEntry> ReadHelloLiveList()
        {
            return GetHelloLiveList(2000);
        }

        /// <summary>
        /// Uses the serial of the connected interface itself to find its newest parameter file.
        /// Returns null without a prior successful connect, or when no file or no data is found.
        /// </summary>
        public ProBoxFileParameters? ReadProBoxNetParameters()
        {
            ProBoxFileParameters? result = null;

            if (InterfaceInfos != null)
            {
                result = GetDeviceParametersFromParFile((uint)InterfaceInfos.Serial);
            }

            return result;
        }

        /// <summary>
        /// Writes through a fixed new-parameter file of the connected interface's serial. Returns
        /// false when no connect has filled InterfaceInfos.
        /// </summary>
        public bool WriteProBoxNetParameters(ProBoxFileParameters proboxparams)
        {
            bool result = false;

            if (InterfaceInfos != null)
            {
                result = ProgrammParametersFromParFile((uint)InterfaceInfos.Serial, proboxparams);
            }

            return result;
        }

        /// <summary>
        /// Sets the interface clock with the t command and a 30 s reply timeout.
        /// </summary>
        public bool WriteInterfaceTime(DateTime dt)
        {
            return ProgrammInterfaceTime(dt);
        }
        #endregion

        #region Device communication
        /// <summary>
        /// Returns null unless both hex reads of GetDeviceParameters succeed.
        /// </summary>
        public DeviceParameters? ReadDeviceParameters(uint serial, uint netId)
        {
            return GetDeviceParameters(serial, netId);
        }

        /// <summary>
        /// Returns null when the reply has ERROR or CANCELED, or has no line starting with '.'.
        /// </summary>
        public IdentifyEntry? ReadIdentifyDevice(uint serial, uint netId)
        {
            return GetIdentifyDevice(serial, netId);
        }
        
        public bool WriteDeviceTime(uint serial, uint netId, DateTime dt)
        {
            return ProgrammDeviceTime(serial, netId, dt);
        }

        public bool WriteParameters(uint serial, uint netId, DeviceParameters devparams)
        {
            return ProgrammParameters(serial, netId, devparams);
        }

        /// <summary>
        /// Refuses to send anything until a connect has filled InterfaceInfos. The other device
        /// wrappers here send without that check.
        /// </summary>
        public bool AdjustCO2(uint serial, uint netId, int refValue)
		{
            if (InterfaceInfos != null)
            {
                return WriteAdjustCO2(serial, netId, refValue);
            }

            return false;
		}

        /// <summary>
        /// Reads a device logfile.
        /// If the parameter "progressCallback" is not null, it will be called after each TCP packet (progress in percent).
        /// </summary>
        public bool ReadLogFile(uint serial, uint netId, out Decode.LogFile? logfile, Action<int>? progressCallback = null)
        {
            // read logfile
            if (GetDeviceLogData(serial, netId, out var filePath, progressCallback) && filePath != null)
            {
                // filePath is either a temp-folder copy of the fetched file or, for a loopback
                // address, the file under Decode.DecoderPath itself. A null result from decoding
                // turns into false.
                logfile = JaldaTro.Model.Decode.DecodeLogfile(filePath);

                return logfile != null;
            }

            logfile = null;
            return false;
        }

        /// <summary>
        /// Reads a device logfile srating from the last readed position.
        /// If the parameter "progressCallback" is not null, it will be called after each TCP packet (progress in percent).
        /// </summary>
        public bool ReadLogFileIncrementalMode(uint serial, uint netId, out Decode.LogFile? logfile, Action<int>? progressCallback = null)
        {
            // read logfile srating from the last readed position
            if (GetDeviceLogDataIncrementalMode(serial, netId, out var filePath, progressCallback) && filePath != null)
            {
                // Same decoding as ReadLogFile. Only the way the file is obtained differs: the
                // read uses m-1 instead of a range taken from an identify.
                logfile = JaldaTro.Model.Decode.DecodeLogfile(filePath);

                return logfile != null;
            }

            logfile = null;
            return false;
        }

        public bool ClearFlash(uint serial, uint netId)
        {
            return ClearMemoryFlash(serial, netId);
        }

        public bool UpdateFirmware(uint serial, uint netId, string file)
        {
            // upload 
            var result = UploadDeviceFirmware(serial, file);

            // aktivate firmware: #o, g4, w–2, #o
            if (result)
            {
                // Activation runs only after the upload reports success. On a loopback address the
                // upload is only a local copy, so activation follows at once.
                result = UpdateDeviceFirmware(serial, netId);
            }

            return result;
        }
        #endregion

        #region Prober interface
        private InterfaceEntry? GetInterfaceInfos()
        {
            // Takes the first reply line starting with #0 INFO and skips its first nine
            // characters. The whole reply, rejoined with Environment.NewLine, is passed along as
            // raw text.
            string msg = Tranceive("i").Answer;

            string[] lines = msg.Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                if (line.StartsWith("#0 INFO"))
                {
                    return new InterfaceEntry(line.Substring(9).Trim(), string.Join(Environment.NewLine, lines));
                }
            }

            return null;
        }

        private static InterfaceEntry? GetInterfaceInfosFromConnect(string connectText)
        {
            // Accepts a greeting only when it has a colon and a newline, and parses the trimmed
            // text after the first colon. For example, "OK:abc\n" yields "abc" along with the full
            // greeting.
            if (!string.IsNullOrEmpty(connectText) && connectText.Contains(':') && connectText.Contains('\n'))
            {
                return new InterfaceEntry(connectText.Substring(connectText.IndexOf(':') + 1).Trim(), connectText);
            }

            return null;
        }

        /// <summary>
        /// Each reply line starting with '.' becomes one entry with the dot removed. Other lines,
        /// such as the closing $RES line, are skipped, so an empty list means no such line arrived.
        /// </summary>
        private List<HelloEntry> GetHelloList(int sleep)
        {
            Tranceive(DEFAULT_SETUP_STRING);
            if (sleep > 0)
            {
                Thread.Sleep(sleep);
            }
            var msg = Tranceive("h").Answer;

            var result = new List<HelloEntry>();
            var lines = msg.Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                if (line.StartsWith("."))
                {
                    var he = new HelloEntry(line.Substring(1));
                    result.Add(he);
                }
            }

            return result;
        }

        /// <summary>
        /// Same flow as GetHelloList, but with the h1 query and HelloLiveEntry parsing.
        /// </summary>
        private List<HelloLiveEntry> GetHelloLiveList(int sleep)
        {
            Tranceive(DEFAULT_SETUP_STRING);
            if (sleep > 0)
            {
                Thread.Sleep(sleep);
            }
            var msg = Tranceive("h1").Answer;

            var result = new List<HelloLiveEntry>();
            var lines = msg.Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                if (line.StartsWith("."))
                {
                    var he = new HelloLiveEntry(line.Substring(1));
                    result.Add(he);
                }
            }

            return result;
        }

        /// <summary>
        /// Steps: change into the serial's par directory, list it, keep names of the form &lt;hex
        /// serial&gt;_&lt;number&gt;, choose the largest number, select that file and read it whole
        /// with m 0 -1. Any step without $RES:1 leaves the result null.
        /// </summary>
        private ProBoxFileParameters? GetDeviceParametersFromParFile(uint serial)
        {
            ProBoxFileParameters? result = null;

            string newParFile = null;

            // The serial formats as uppercase hex, so 0x3C917912 gives \3C917912\par.
            var dir = $"\\{serial:X}\\par";
            // goto last par-directory "\\3c917912\\par"
            var res = Tranceive($"g {dir}");
            if (res.RESCode == 1)
            {
                // list last par-file in directory
                res = Tranceive("l");
                if (res.RESCode == 1)
                {
                    var lines = res.Answer.Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
                    var newParFiles = new List<string>();
                    foreach (var line in lines)
                    {
                        // Match is case-sensitive against the uppercase hex serial; the file name
                        // is then the first double-quoted part of the listing line.
                        if (line.StartsWith(".") && line.Contains($"{serial:X}"))
                        {
                            var fileName = line.Split('\"')[1];
                            // For serial 0x1A2B, "1A2B_100.f2p" has the stem "1A2B_100". The part
                            // after "1A2B_" is "100", which parses, so the file is kept.
                            // "1A2B_newpar.f2p" fails the parse and is dropped.
                            if (fileName != null && Path.GetFileNameWithoutExtension(fileName).Length > $"{serial:X}".Length
                                && long.TryParse(Path.GetFileNameWithoutExtension(fileName).Substring($"{serial:X}".Length + 1), out _))
                            {
                                newParFiles.Add(fileName);
                            }
                        }
                    }
                    // sort by filename
                    newParFiles.Sort((p1, p2) =>
                    {
                        // 3c917912_1738751256.f2p
                        var filetime1 = long.Parse(Path.GetFileNameWithoutExtension(p1).Substring($"{serial:X}".Length + 1));
                        var filetime2 = long.Parse(Path.GetFileNameWithoutExtension(p2).Substring($"{serial:X}".Length + 1));
                        return Comparer<long>.Default.Compare(filetime1, filetime2);
                    });

                    // After the numeric ascending sort, the last entry has the largest suffix. For
                    // example, _99 comes before _100, which a plain text sort would reverse.
                    if (newParFiles.Count > 0)
                    {
                        newParFile = newParFiles[newParFiles.Count - 1];
                    }
                }
            }

            // load last par-file
            if (!string.IsNullOrEmpty(newParFile))
            {
                // Selects the chosen file by its full path inside the same par directory.
                res = Tranceive($"g {dir}\\{newParFile}");

                // read par-file
                if (res.RESCode == 1)
                {
                    // m 0 -1 reads the whole selected file. Each '.' line with a colon contributes
                    // the text after its first colon, up to any second colon. A line ".0000:0A0B"
                    // adds "0A0B", and the joined text is decoded from hex.
                    res = Tranceive("m 0 -1");
                    if (res.RESCode == 1)
                    {
                        var lines = res.Answer.Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
                        var builder = new StringBuilder();
                        foreach (var line in lines)
                        {
                            if (line.StartsWith(".") && line.IndexOf(':') > 0)
                            {
                                builder.Append(line.Split(':')[1]);
                            }
                        }

                        result = new ProBoxFileParameters(Tools.HexStringToByteArray(builder.ToString()));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Selects the fixed file &lt;hex serial&gt;_newpar.f2p and creates it with c, then sends
        /// each command from CreateWriteParameters. It stops at the first command not answered with
        /// $RES:1, and applies the file with Q only when all commands succeeded.
        /// </summary>
        private bool ProgrammParametersFromParFile(uint serial, ProBoxFileParameters proboxparams)
        {
            // change to temp par-directory <serial>_newpar.f2p

            // goto /New_par_file directory
            // load /New_par_file directory

            var par_file = $"\\{serial:X}\\par\\{serial:X}_newpar.f2p";
            var res = Tranceive($"g {par_file}");
            if (res.RESCode == 1)
            {
                res = Tranceive("c");
                if (res.RESCode == 1)
                {
                    bool success = true;

                    // make new setup data
                    var parameters = proboxparams.CreateWriteParameters();
                    foreach (var param in parameters)
                    {
                        // write write parameters to /New_par_file
                        res = Tranceive(param);
                        if (res.RESCode != 1)
                        {
                            success = false;
                            break;
                        }
                    }

                    if (success)
                    {
                        // update parameters
                        res = Tranceive("Q");
                        // Q counts as successful only with result code -5; any other code,
                        // including 1, returns false.
                        return res.RESCode == -5;
                    }
                }
            }

            return false;
        }

        private bool ProgrammInterfaceTime(DateTime time)
        {
            // set time (2-second units since 1998-01-01)
            var t = (ulong)Math.Max((time - new DateTime(1998, 1, 1)).TotalSeconds / 2, 0);
            // The value is whole two-second steps since the epoch built in the code, clamped at 0
            // and truncated to ulong. A time 61 seconds after that epoch gives 30.5, which becomes
            // t30. Any earlier time sends t0.
            var msg = $"t{t}";
            // Allows 30 s for the reply instead of the default 10 s.
            var res = Tranceive(msg, null, 30000);
            return res.RESCode == 1;
        }

        /// <summary>
        /// Upload a firmware file to the FlexGate II interface
        /// </summary>
        /// <param name="serial">the device serial number</param>
        /// <param name="file">firmware file with file extension (*.bin)</param>
        /// <returns>true, if success</returns>
        private bool UploadDeviceFirmware(uint serial, string file)
        {
            // test, if firmware file exist
            if (!File.Exists(file))
            {
                return false;
            }

            // For a loopback address, the file is copied to DecoderPath\nddata\<hex
            // serial>\par\<hex serial>_firmware.bin, overwriting any earlier copy, and nothing is
            // sent.
            if (_address.Equals("127.0.0.1") || _address.Equals("localhost"))
            {
                // Copy firmware file from the file directory to the [par] directory of the flexgate server
                var fwDataPart = Path.Combine(Path.Combine(Decode.DecoderPath, "nddata"), serial.ToString("X"));
                var parPath = Path.Combine(fwDataPart, "par");
                if (!Directory.Exists(parPath))
                {
                    Directory.CreateDirectory(parPath);
                }
                File.Copy(file, Path.Combine(parPath, $"{serial:X}_firmware.bin"), true);
                return true;
            }
            
            // Aktivate [par] directory
            // goto /serial/par
            // load /serial/par

            byte[]? fileData = File.ReadAllBytes(file);

            var firmware = $"{serial:X}\\par\\{serial:X}_firmware.bin";

            // The file is selected and then created with c; either step not answering $RES:1 ends
            // the upload with false.
            var res = Tranceive($"g {firmware}");
            if (res.RESCode != 1)
            {
                return false;
            }

            // create firmware file
            res = Tranceive("c");
            if (res.RESCode != 1)
            {
                return false;
            }

            // write firmware file (128 byte blocks)
            var numToWrite128 = Math.Ceiling(fileData.Length / 128.0d);
            // Blocks are 128 bytes. A 300-byte file gives Ceiling(300/128) = 3 commands carrying
            // 128, 128 and 44 bytes, the last one as 88 hex characters.
            for (int numWrite = 0; numWrite < numToWrite128; numWrite++)
            {
                string fileContent = "w :";
                for (int i128 = 0; i128 < Math.Min(128, fileData.Length - (numWrite * 128)); i128++)
                {
                    // Each byte becomes two uppercase hex digits after "w :". Every block must be
                    // answered with $RES:1, or the loop stops and returns false.
                    fileContent += $"{fileData[numWrite * 128 + i128]:X2}";
                }
                res = Tranceive(fileContent);
                if (res.RESCode != 1)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sends g3 and m, then parses the first '.' line of the reply. p is sent only when that
        /// reply has neither ERROR nor CANCELED. The setup string is sent at the end in every case.
        /// </summary>
        private IdentifyEntry? GetIdentifyDevice(uint serial, uint netId)
        {
            IdentifyEntry? result = null;

            // set ID
            string msg = $"s$1d 0 ${netId:X} ${serial:X}";
            // The selection command carries the net id and then the serial, both in hex: net id 5
            // and serial 0x3C give "s$1d 0 $5 $3C".
            Tranceive(msg);

            // identify cmd: g3, m, p
            Tranceive("g3");
            var res = Tranceive("m");
            if (!res.Answer.Contains("ERROR") && !res.Answer.Contains("CANCELED"))
            {
                var lines = res.Answer.Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    if (line.StartsWith("."))
                    {
                        result = new IdentifyEntry(line.Substring(1));
                        break;
                    }
                }
                Tranceive("p");
            }

            // interface IDLE mode
            Tranceive(DEFAULT_SETUP_STRING);
            return result;
        }

        /// <summary>
        /// read cmd: g1, m, m, p
        /// </summary>
        private DeviceParameters? GetDeviceParameters(uint serial, uint netId)
        {
            // Two hex reads follow g1. The first block's byte 8 decides how long the second read
            // is, and the result is built from the second block alone.
            DeviceParameters? result = null;

            // set ID
            string msg = $"s$1d 0 ${netId:X} ${serial:X}";
            var res = Tranceive(msg);

            // read cmd: g1
            Tranceive("g1");

            byte[]? data1 = null;
            byte[]? data2 = null;

            // read OS parameter data
            var start = DeviceParameters.START_OS_PARAM;
            var length = DeviceParameters.OS_PARAM_LENGTH;
            // The range is start and start+length as four-digit uppercase hex. Start 0x10 and
            // length 0x80 would give m$0010$0090.
            var par1 = $"m${start:X4}${start + length:X4}";
            res = Tranceive(par1);
            if (!res.Answer.Contains("ERROR"))
            {
                if (res.RESCode == 1)
                {
                    var lines = res.Answer.Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
                    var builder = new StringBuilder();
                    foreach (var line in lines)
                    {
                        if (line.StartsWith(".") && line.IndexOf(':') > 0)
                        {
                            builder.Append(line.Split(':')[1]);
                        }
                    }

                    // Requires at least two hex characters per requested byte. A short reply
                    // leaves data1 null, which skips the second read.
                    if (builder.Length >= length * 2)
                    {
                        data1 = Tools.HexStringToByteArray(builder.ToString());
                    }
                }

                // The second read happens only when exactly 128 bytes came back, because byte 8 of
                // that block sets how much device data follows.
                if (data1 != null && data1.Length == 128)
                {
                    // get ScannedChannels
                    var scannedChannels = data1[8];
                    // A stored value of 48 is read as 2 channels.
                    if (scannedChannels == 48)
                    {
                        scannedChannels = 2;
                    }

                    // read device parameter data
                    start = DeviceParameters.START_DEV_PARAM;
                    // Each scanned channel adds 32 bytes, so with 2 channels the read covers
                    // DEV_PARAM_LENGTH + 64 bytes.
                    length = DeviceParameters.DEV_PARAM_LENGTH + scannedChannels * 32;
                    var par2 = $"m${start:X4}${start + length:X4}";
                    res = Tranceive(par2);
                    if (res.RESCode == 1)
                    {
                        var lines = res.Answer.Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
                        var builder = new StringBuilder();
                        foreach (var line in lines)
                        {
                            if (line.StartsWith(".") && line.IndexOf(':') > 0)
                            {
                                builder.Append(line.Split(':')[1]);
                            }
                        }

                        if (builder.Length >= length * 2)
                        {
                            data2 = Tools.HexStringToByteArray(builder.ToString());
                        }
                    }
                }
                // p is sent whenever the first reply had no ERROR, even if the second read failed.
                Tranceive("p");
            }

            // IDLE mode
            Tranceive(DEFAULT_SETUP_STRING);

            // data1 only gates the result; DeviceParameters receives data2 only.
            if (data1 != null && data2 != null)
            {
                result = new DeviceParameters(data2);
            }

            return result;
        }

        /// <summary>
        /// read device logdata from internal memory cmd: g2, m, p
        /// </summary>
        private bool GetDeviceLogData(uint serial, uint netId, out string? logFilePath, Action<int>? progressCallback = null)
        {
            // An identify runs first because its MemPos gives the end of the range read under g2.
            // The m reply names a file in a line starting with #0 MEM2, which is then used in
            // place or downloaded.
            logFilePath = null;

            // get identify data to MemPos
            var id = GetIdentifyDevice(serial, netId);
            if (id != null)
            {
                // set ID
                string msg = $"s$1d 0 ${netId:X} ${serial:X}";
                var res = Tranceive(msg);

                // read device logdata 
                Tranceive("g2");

                // read logdata up to MemPos
                var par1 = $"m${0:X4}${id.MemPos:X4}";
                // The range runs from 0 to MemPos in four-digit hex, and only this long transfer
                // reports progress. p and the setup string go out before the reply is examined, so
                // they are sent even when the read failed.
                res = Tranceive(par1, progressCallback);
                
                // quit read device logdata
                Tranceive("p");

                // IDLE mode
                Tranceive(DEFAULT_SETUP_STRING);

                if (res.RESCode == 1)
                {
                    var splitLines = res.Answer.Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
                    foreach (var line in splitLines)
                    {
                        if (line.StartsWith("#0 MEM2"))
                        {
                            // fileName is the text from character 11 up to the last double quote
                            // of the #0 MEM2 line, with forward slashes turned into backslashes.
                            string fileName = line.Substring(11, line.LastIndexOf("\"") - 11);

                            fileName = fileName.Replace("/", "\\");

                            // For a loopback address, the named file is used in place under
                            // Decode.DecoderPath with separators converted to the local ones, and
                            // nothing more is sent.
                            if (_address.Equals("127.0.0.1") || _address.Equals("localhost"))
                            {
                                fileName = Path.Combine(Decode.DecoderPath, fileName.Replace('\\', Path.DirectorySeparatorChar));
                                logFilePath = fileName;
                                break;
                            }

                            msg = "g " + fileName;
                            // Selecting the file by name and then reading it with m 0 -1 downloads
                            // it as hex lines, decoded the same way as parameter files.
                            Tranceive(msg);

                            // read logfile
                            msg = $"m 0 -1";
                            res = Tranceive(msg);
                            if (res.RESCode != 1)
                            {
                                break;
                            }

                            var lines = res.Answer.Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
                            var builder = new StringBuilder();
                            foreach (var line2 in lines)
                            {
                                if (line2.StartsWith(".") && line2.IndexOf(':') > 0)
                                {
                                    builder.Append(line2.Split(':')[1]);
                                }
                            }

                            var fileArray = Tools.HexStringToByteArray(builder.ToString());
                            // The copy goes to the temp folder under the same file name and
                            // overwrites any earlier copy of that name.
                            var filePath = Path.Combine(Path.GetTempPath(), Path.GetFileName(fileName));
                            File.WriteAllBytes(filePath, fileArray);

                            logFilePath = filePath;
                            break;
                        }
                    }
                }
            }

            // True only when a path was set. A failed download, or a reply without a #0 MEM2 line,
            // leaves it null.
            return logFilePath != null;
        }

        /// <summary>
        /// Same steps as GetDeviceLogData but without the identify: m-1 reads from the last read
        /// position, and the named file is located and fetched the same way.
        /// </summary>
        private bool GetDeviceLogDataIncrementalMode(uint serial, uint netId, out string? logFilePath, Action<int>? progressCallback = null)
        {
            logFilePath = null;

            // set ID
            string msg = $"s$1d 0 ${netId:X} ${serial:X}";
            var res = Tranceive(msg);

            // read device logdata 
            Tranceive("g2");

            // read logdata srating from the last readed position
            res = Tranceive($"m-1", progressCallback);
        
            // quit read device logdata
            Tranceive("p");
        
            // IDLE mode
            Tranceive(DEFAULT_SETUP_STRING);

            if (res.RESCode == 1)
            {
                var splitLines = res.Answer.Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in splitLines)
                {
                    if (line.StartsWith("#0 MEM2"))
                    {
                        string fileName = line.Substring(11, line.LastIndexOf("\"") - 11);

                        fileName = fileName.Replace("/", "\\");

                        if (_address.Equals("127.0.0.1") || _address.Equals("localhost"))
                        {
                            fileName = Path.Combine(Decode.DecoderPath, fileName.Replace('\\', Path.DirectorySeparatorChar));
                            logFilePath = fileName;
                            break;
                        }

                        msg = "g " + fileName;
                        Tranceive(msg);

                        // read logfile
                        msg = $"m 0 -1";
                        res = Tranceive(msg);
                        if (res.RESCode != 1)
                        {
                            break;
                        }

                        var lines = res.Answer.Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
                        var builder = new StringBuilder();
                        foreach (var line2 in lines)
                        {
                            if (line2.StartsWith(".") && line2.IndexOf(':') > 0)
                            {
                                builder.Append(line2.Split(':')[1]);
                            }
                        }

                        var fileArray = Tools.HexStringToByteArray(builder.ToString());
                        var filePath = Path.Combine(Path.GetTempPath(), Path.GetFileName(fileName));
                        File.WriteAllBytes(filePath, fileArray);

                        logFilePath = filePath;
                        break;
                    }
                }
            }

            return logFilePath != null;
        }

        /// <summary>
        /// Uses the same two-second encoding as ProgrammInterfaceTime but the default 10 s timeout.
        /// p follows only when the t reply has no ERROR.
        /// </summary>
        private bool ProgrammDeviceTime(uint serial, uint netId, DateTime time)
        {
            // set ID
            string msg = $"s$1d 0 ${netId:X} ${serial:X}";
            Tranceive(msg);

            // set time (2-second units since 1998-01-01)
            var t = (ulong)Math.Max((time - new DateTime(1998, 1, 1)).TotalSeconds / 2, 0);
            msg = $"t{t}";
            var res = Tranceive(msg);
            // if success, than quit device IO connection
            if (!res.Answer.Contains("ERROR"))
            {
                Tranceive("p");
            }

            // interface IDLE mode
            Tranceive(DEFAULT_SETUP_STRING);

            // Success is judged from the t reply alone, not from p or the setup string.
            return res.RESCode == 1;
        }

        /// <summary>
        /// cmd: g1, w, p
        /// </summary>
        private bool ProgrammParameters(uint serial, uint netId, DeviceParameters? devparams)
        {
            // set ID
            string msg = $"s$1d 0 ${netId:X} ${serial:X}";
            Tranceive(msg);

            // read cmd: g1
            Tranceive("g1");

            // make new setup data
            var parameters = devparams.CreateWriteParameters();
            // Commands from CreateWriteParameters go out after g1, and the loop stops at the first
            // reply that is not $RES:1. p is sent only when all commands succeeded, while the
            // setup string is always sent.
            bool success = true;
            foreach (var param in parameters)
            {
                // write write parameters
                var res = Tranceive(param);
                if (res.RESCode != 1)
                {
                    success = false;
                    break;
                }
            }

            // if success, than quit device IO connection
            if (success)
            {
                Tranceive("p");
            }

            // interface IDLE mode
            Tranceive(DEFAULT_SETUP_STRING);

            return success;
        }

        /// <summary>
        /// cmd: g2, c, p
        /// </summary>
        private bool ClearMemoryFlash(uint serial, uint netId)
        {
            // set ID
            string msg = $"s$1d 0 ${netId:X} ${serial:X}";
            Tranceive(msg);

            // read cmd: g2, clear flash
            Tranceive("g2");

            // Clearing gets 45 s to answer, and p follows only when the reply has no ERROR.
            var res = Tranceive("c", null, 45000);
            // if success, than quit device IO connection
            if (!res.Answer.Contains("ERROR"))
            {
                Tranceive("p");
            }

            // interface IDLE mode
            Tranceive(DEFAULT_SETUP_STRING);

            return res.RESCode == 1;
        }

        /// <summary>
        /// cmd: o, g4, w-2, o
        /// </summary>
        private bool UpdateDeviceFirmware(uint serial, uint netId)
        {
            // set ID
            string msg = $"s$1d 0 ${netId:X} ${serial:X}";
            // Sends o, g4, w-2 and o in that order. Only the w-2 reply decides the result; the
            // other replies are not checked.
            Tranceive(msg);

            // update firmware: #o, g4, w–2, #o
            Tranceive("o");

            Tranceive("g4");
            var res = Tranceive("w-2");

            Tranceive("o");

            // interface IDLE mode
            Tranceive(DEFAULT_SETUP_STRING);

            return res.RESCode == 1;
        }

        /// <summary>
        /// test cmd: acz (adjust PPM reference)
        /// </summary>
        private bool WriteAdjustCO2(uint serial, uint netId, int refValue)
		{
            // set ID
            string msg = $"s$1d 0 ${netId:X} ${serial:X}";
            Tranceive(msg);

            // The reference goes out as a decimal number right after acz, so 400 gives acz400. No
            // g-command or p is sent around it.
            msg = $"acz{refValue}";
            var res = Tranceive(msg);

            // interface IDLE mode
            msg = DEFAULT_SETUP_STRING;
            Tranceive(msg);

            return res.RESCode == 1;
        }
        #endregion

        #region Comunication
        private bool IsOpen()
        {
            // Reflects Socket.Connected, which reports the state as of the last send or receive;
            // false when there is no socket.
            return _client?.Connected ?? false;
        }

        private bool InternalConnect()
        {
            try
            {
                if (IsOpen())
                {
                    return true;
                }

                // Wait after previus close
                var diff = Environment.TickCount - _lastClose;
                // diff is the time since _lastClose. A sleep happens only below 2000 ms, and it
                // lasts diff clamped to the range 1 to 2000 ms.
                if (diff < _CONNECT_CLOSE_DELAY_MS)
                {
                    diff = Math.Min(diff, _CONNECT_CLOSE_DELAY_MS);
                    diff = Math.Max(diff, 1);
                    Thread.Sleep(diff);
                }

                // Throws on a refused connection or a timeout; the catch below turns that into a
                // false result.
                _client = ConnectToServer(_address, _port, _CONNECT_TIMEOUT_MS);

                Thread.Sleep(50);
                var connected = _client.Connected;
                Thread.Sleep(50);
                if (_client.Connected)
                {
                    // From here on, each blocking Receive gives up after 2 s. That timeout is what
                    // ends ReadPendingTCPBytes and paces the reply loop in Tranceive.
                    _client.ReceiveTimeout = 2000;
                    string buffer = ReadPendingTCPBytes();
                    // The greeting must contain OK and a colon. Its info is parsed directly, and
                    // the i command is sent only if that parse returns null.
                    if (buffer.Contains("OK") && buffer.Contains(':'))
                    {
                        InterfaceEntry? infos = GetInterfaceInfosFromConnect(buffer);
                        if (infos == null)
                        {
                            infos = GetInterfaceInfos();
                        }

                        if (infos != null)
                        {
                            InterfaceInfos = infos;
                            WriteProtEnt("<Connected>", true);
                            return true;
                        }
                    }
                }
            }
            catch
            {
                WriteExceptionLine();
            }
            
            // Every failed step lands here and drops both the socket reference and the cached
            // interface info.
            InterfaceInfos = null;
            _client = null;
            WriteProtEnt("<Connect failed>", true);
            return false;
        }

        private void InternalDisconnect()
        {
            try
            {
                if (IsOpen())
                {
                    // Send exit command
                    var res = Tranceive("x", null, _DISCONNECT_TIMEOUT_MS);
                    // After x returns result code 3, waits in steps of about 100 ms until a read
                    // poll shows no bytes left, which on TCP means the peer closed, or until 5 s
                    // pass.
                    if (res.RESCode == 3)
                    {
                        int start = Environment.TickCount;
                        bool end = false;
                        do
                        {
                            // Wait for available data
                            end = _client.Poll(100, SelectMode.SelectRead) && (_client.Available == 0);
                            Thread.Sleep(100);
                        } while (!end && !Ticks.TimedOut(start, _DISCONNECT_TIMEOUT_MS));
                    }
                }
            }
            catch
            {
                WriteExceptionLine();
            }

            try
            {
                if (_client != null)
                {
                    _client.Close();
                    // Pauses 500 ms after closing.
                    Thread.Sleep(500);
                }
            }
            catch
            {
                WriteExceptionLine();
            }
            WriteProtEnt("<Disconnected>", true);
            _client = null;
            // Records the close as 5000 ms in the past, so the next Connect sees more than the
            // 2000 ms delay.
            _lastClose = Environment.TickCount - 5000;
        }

        private string ReadPendingTCPBytes()
        {
            // Blocks for the first chunk, then keeps receiving while bytes are already buffered,
            // decoding each chunk as UTF-8. A receive timeout or socket error is caught, and
            // whatever arrived so far, possibly empty, is returned.
            var result = new StringBuilder();
            try
            {
                var buffer = new byte[1024];
                int rcv;
                do
                {
                    FixBlocking();
                    // Receive returns 0 once the peer has closed; nothing is then available, so
                    // the loop ends with an empty chunk.
                    rcv = _client.Receive(buffer);
                    var msg = Encoding.UTF8.GetString(buffer, 0, rcv);
                    result.Append(msg);
                    FixBlocking();
                } while (_client.Available > 0);
                FixBlocking();
            }
            catch
            {
                WriteExceptionLine();
            }

            return result.ToString();
        }

        /// <summary>
        /// Sends one command and gathers its reply. Each pass blocks up to the socket's receive
        /// timeout. The timeout window restarts whenever a chunk starts with '.', '#' or '$', or
        /// contains a line starting with '.', so a long data transfer is not cut off while it is
        /// still flowing.
        /// </summary>
        private TranceiveResult Tranceive(string cmd, Action<int>? progressCallback = null, int timeout = 10000)
        {
            // Transmit data
            FixBlocking();
            // Each command ends with two newlines.
            byte[] buffer = Encoding.UTF8.GetBytes(cmd + "\n\n");
            _client.Send(buffer);
            WriteProtEnt(Encoding.UTF8.GetString(buffer), true);
            string data;

            // Receive data
            var msg = new StringBuilder();
            var start = Environment.TickCount;
            do
            {
                data = ReadPendingTCPBytes();
                WriteProtEnt(data, false);
                msg.Append(data);

                // reset timeout after incomming data
                if (!string.IsNullOrEmpty(data))
                {
                    if (".#$".Contains(data.Substring(0, 1)) || data.Contains("\n.") || data.Contains("\r."))
                    {
                        start = Environment.TickCount;
                    }
                }

                // The loop ends when a single chunk holds $RES: or $ERROR, or when Ticks.TimedOut
                // reports the limit passed since the last restart of the window.
                UpdateTranceiveProgress(progressCallback, data);
            } while (!data.Contains("$RES:") && !data.Contains("$ERROR") && !Ticks.TimedOut(start, timeout));

            // A final 100 is reported even when the reply ended in $ERROR or a timeout.
            if (progressCallback != null)
            {
                progressCallback(100);
            }

            return new TranceiveResult(msg.ToString());
        }

        private static void UpdateTranceiveProgress(Action<int>? progressCallback, string? data)
        {
            // e.g.: "$MODE:0 STATUS:240, 2% p64" => $P:64%
            if (progressCallback == null)
                return;

            if (data == null)
                return;

            // Example: a chunk containing "$P:64%" takes the text after the last $P: up to the
            // next %, which gives 64. A chunk with $P: but no % throws inside the try and reports
            // nothing.
            if (data.Contains("$P:"))
            {
                try
                {
                    string value = data.Substring(data.LastIndexOf("$P:"));
                    value = value.Substring(3, value.IndexOf("%") - 3);
                    int result = -1;
                    if (int.TryParse(value, out result))
                    {
                        progressCallback(result);
                    }
                }
                catch
                {
                    WriteExceptionLine();
                }
            }
        }

        /// <summary>
        /// Connects in non-blocking mode so that Poll can bound the wait for writability. The
        /// WouldBlock error from Connect leads to the same poll in the catch; any other socket
        /// error closes the socket and rethrows.
        /// </summary>
        private static Socket ConnectToServer(string ip, int port, int timeoutMs)
        {
            var client = new Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            try
            {
                client.Blocking = false;
                client.Connect(ip, port);

                // Poll timeout in microseconds
                int timeout = timeoutMs * 1000;

                // Poll takes microseconds, so 5000 ms becomes 5,000,000.
                if (!client.Poll(timeout, System.Net.Sockets.SelectMode.SelectWrite))
                {
                    client.Close();
                    throw new Exception("The host failed to connect");
                }

                // Blocking mode is restored before the socket is returned, because the receive
                // code depends on blocking reads with a timeout.
                client.Blocking = true;

                return client;
            }
            catch (System.Net.Sockets.SocketException e)
            {
                WriteExceptionLine();
                if (e.SocketErrorCode != System.Net.Sockets.SocketError.WouldBlock)
                {
                    client.Close();
                    throw;
                }

                // Poll timeout in microseconds
                int timeout = timeoutMs * 1000;

                if (!client.Poll(timeout, System.Net.Sockets.SelectMode.SelectWrite))
                {
                    client.Close();
                    throw new Exception("The host failed to connect");
                }

                client.Blocking = true;

                return client;
            }
        }

        private void FixBlocking()
        {
            // Called before each send and around each receive, so those calls always run in
            // blocking mode.
            _client.Blocking = true;
        }
        #endregion

        #region Protocol IO
        private void WriteProtEnt(string buffer, bool outgoing)
        {
        }

        private static void WriteExceptionLine()
        {
        }
        #endregion
    }
}
