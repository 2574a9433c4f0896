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
        private TcpClient _client;

        /// <summary>address is "host:port", e.g. "127.0.0.1:502".</summary>
        public TCP(int hnd, string address) : base(hnd)
        {
            _address = address;
        }

        public override string Address => _address;

        public override bool IsOpen => _client?.Connected == true;

        /// <summary>Connects within maxWait ms; throws when the address is no "host:port" or nobody answers.</summary>
        public override Port.OpenResult Open(int maxWait)
        {
            int colon = _address.LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(_address.Substring(colon + 1), out int port))
                throw new ArgumentException($"TCP address must be host:port, not '{_address}'");

            _client = new TcpClient { NoDelay = true };
            if (!_client.ConnectAsync(_address.Substring(0, colon), port).Wait(maxWait))
                throw new TimeoutException($"No connection to {_address} within {maxWait} ms");
            return Port.OpenResult.NONE;
        }

        public override void Close() => Close(false);

        public override void Close(bool forcedClose)
        {
            _client?.Dispose();
            _client = null;
        }

        /// <summary>Reads until length bytes arrived, the peer closed or timeout ms passed.</summary>
        public override int Read(int length, ref byte[] data, int timeout)
        {
            var socket = _client.Client;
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
            _client.Client.Send(data);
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
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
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
