// Stand-in for the maker's RS-232 port driver: the serial device ("COM1", "/dev/ttyS0") opened
// through System.IO.Ports and served through the port handle API.
using System.IO.Ports;
using wDevicePortable.PortDriver;

namespace wDeviceWin.PortDrivers
{
    public partial class RS232 : PortBase
    {
        private readonly string _address;
        private SerialPort _port;

        public RS232(int hnd, string address) : base(hnd)
        {
            _address = address;
        }

        public override string Address => _address;

        public override bool IsOpen => _port?.IsOpen == true;

        /// <summary>Opens the device, retrying for up to maxWait ms while it is busy; throws when that fails.</summary>
        public override Port.OpenResult Open(int maxWait)
        {
            _port = new SerialPort(_address);
            int start = Environment.TickCount;
            while (true)
            {
                try
                {
                    _port.Open();
                    return Port.OpenResult.NONE;
                }
                catch (UnauthorizedAccessException) when (Environment.TickCount - start < maxWait)
                {
                    Thread.Sleep(10);
                }
            }
        }

        public override void Close() => Close(false);

        public override void Close(bool forcedClose)
        {
            _port?.Dispose();
            _port = null;
        }

        /// <summary>Reads until length bytes arrived or timeout ms passed.</summary>
        public override int Read(int length, ref byte[] data, int timeout)
        {
            int count = 0;
            int start = Environment.TickCount;
            while (count < length)
            {
                int left = timeout - (Environment.TickCount - start);
                if (left <= 0)
                    break;
                _port.ReadTimeout = left;
                try
                {
                    count += _port.Read(data, count, length - count);
                }
                catch (TimeoutException)
                {
                    break;
                }
            }
            return count;
        }

        public override int Write(byte[] data)
        {
            _port.Write(data, 0, data.Length);
            return data.Length;
        }

        /// <summary>
        /// "baud,parity,databits,stopbits[,DTR][,RTS]", e.g. "19200,n,8,2,DTR"; parity n/e/o/m/s,
        /// stop bits 1, 1.5 or 2. An empty config keeps the current settings.
        /// </summary>
        public override void SetConfig(string config)
        {
            var parts = config.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return;
            if (parts.Length < 4)
                throw new ArgumentException($"Serial config must be baud,parity,databits,stopbits, not '{config}'");
            _port.BaudRate = int.Parse(parts[0]);
            _port.Parity = char.ToLowerInvariant(parts[1][0]) switch
            {
                'n' => Parity.None,
                'e' => Parity.Even,
                'o' => Parity.Odd,
                'm' => Parity.Mark,
                's' => Parity.Space,
                _ => throw new ArgumentException($"Unknown parity '{parts[1]}'"),
            };
            _port.DataBits = int.Parse(parts[2]);
            _port.StopBits = parts[3] switch
            {
                "1" => StopBits.One,
                "1.5" => StopBits.OnePointFive,
                "2" => StopBits.Two,
                _ => throw new ArgumentException($"Unknown stop bits '{parts[3]}'"),
            };
            var flags = parts.Skip(4).Select(p => p.ToUpperInvariant()).ToList();
            _port.DtrEnable = flags.Contains("DTR");
            _port.RtsEnable = flags.Contains("RTS");
        }
    }
}
