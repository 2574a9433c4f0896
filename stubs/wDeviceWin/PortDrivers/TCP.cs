// Stand-in for the maker's TCP port driver: a raw TCP connection to "host:port" (a serial
// server / Modbus TCP device) served through the port handle API.
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using wDevicePortable.PortDriver;

namespace wDeviceWin.PortDrivers
{
    public class TCP : PortBase
    {
        private readonly string _address;
        private Socket _socket;

        /// <summary>address is "host:port", e.g. "127.0.0.1:502".</summary>
        public TCP(int hnd, string address) : base(hnd)
        {
            _address = address;
        }

        public override string Address => _address;

        public override bool IsOpen => _socket?.Connected == true;

        /// <summary>Connects within maxWait ms; throws when the address is no "host:port" or nobody answers.</summary>
        public override Port.OpenResult Open(int maxWait)
        {
            int colon = _address.LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(_address.Substring(colon + 1), out int port))
                throw new ArgumentException($"TCP address must be host:port, not '{_address}'");

            string host = _address.Substring(0, colon);
            var ip = IPAddress.TryParse(host, out var a) ? a : Dns.GetHostAddresses(host).First();
            // A non-blocking connect waited for with Poll needs no thread-pool thread.
            _socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true, Blocking = false };
            try
            {
                _socket.Connect(ip, port);
            }
            catch (SocketException e) when (e.SocketErrorCode is SocketError.WouldBlock or SocketError.InProgress)
            {
            }
            if (!_socket.Poll(maxWait * 1000, SelectMode.SelectWrite))
                throw new TimeoutException($"No connection to {_address} within {maxWait} ms");
            var error = (SocketError)(int)_socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error);
            if (error != SocketError.Success)
                throw new SocketException((int)error);
            _socket.Blocking = true;
            return Port.OpenResult.NONE;
        }

        public override void Close() => Close(false);

        public override void Close(bool forcedClose)
        {
            _socket?.Dispose();
            _socket = null;
        }

        /// <summary>Reads until length bytes arrived, the peer closed or timeout ms passed.</summary>
        public override int Read(int length, ref byte[] data, int timeout)
        {
            var socket = _socket;
            int count = 0;
            int start = Environment.TickCount;
            while (count < length)
            {
                int left = timeout - (Environment.TickCount - start);
                if (left < 0 || !socket.Poll(left * 1000, SelectMode.SelectRead))
                    break;
                int n = socket.Receive(data, count, length - count, SocketFlags.None);
                if (n == 0)
                    break;
                count += n;
            }
            return count;
        }

        public override int Write(byte[] data)
        {
            _socket.Send(data);
            return data.Length;
        }

        /// <summary>Line settings belong to the serial server, so the config is not used.</summary>
        public override void SetConfig(string config)
        {
        }

        /// <summary>
        /// Serial servers reachable on this machine's own interface addresses: every local IPv4
        /// address (loopback included) that accepts a connection on the raw serial port 2101 within
        /// timeoutMs. No other host is contacted.
        /// </summary>
        public static IEnumerable<IPAddress> GetDigiInterfaceAddresses(int timeoutMs)
        {
            var local = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus != OperationalStatus.Down)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Distinct()
                .ToList();
            var probes = local.Select(a => (Address: a, Connect: Probe(a))).ToList();
            Task.WaitAll(probes.Select(p => p.Connect).ToArray(), timeoutMs);
            return probes.Where(p => p.Connect.IsCompletedSuccessfully && p.Connect.Result).Select(p => p.Address).ToList();
        }

        private static async Task<bool> Probe(IPAddress address)
        {
            using var client = new TcpClient();
            try
            {
                await client.ConnectAsync(address, 2101);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
