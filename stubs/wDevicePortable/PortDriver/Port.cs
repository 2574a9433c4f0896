// Stand-in for the maker's port layer (static handle API of the device library): a port type
// deriving from PortBase is created by Open and then served through an int handle.
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace wDevicePortable.PortDriver
{
    public static class Port
    {
        /// <summary>Result of PortBase.Open; NONE means the port is open.</summary>
        public enum OpenResult
        {
            NONE = 0,
        }

        private static readonly Dictionary<int, PortBase> _ports = new Dictionary<int, PortBase>();
        private static int _lastHandle;

        /// <summary>
        /// Creates portType with its (int hnd, string address) constructor and opens it, waiting at
        /// most maxWait ms. Returns the handle (> 0), or -1 when the port could not be opened.
        /// An address the port type rejects throws from its constructor.
        /// </summary>
        public static int Open(Type portType, string address, int maxWait)
        {
            int hnd = Interlocked.Increment(ref _lastHandle);
            PortBase port;
            try
            {
                port = (PortBase)Activator.CreateInstance(portType, hnd, address);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }

            try
            {
                if (port.Open(maxWait) != OpenResult.NONE)
                    return -1;
            }
            catch
            {
                port.Close(true);
                return -1;
            }

            lock (_ports)
                _ports[hnd] = port;
            return hnd;
        }

        /// <summary>config is e.g. "9600,n,8,1" or "19200,n,8,2,DTR"; see the port types.</summary>
        public static void Config(int portDescriptor, string config) => Get(portDescriptor).SetConfig(config);

        public static int Write(int portDescriptor, byte[] data) => Get(portDescriptor).Write(data);

        /// <summary>
        /// Reads until buffer is full or timeout ms have passed; returns the number of bytes read.
        /// </summary>
        public static int Read(int portDescriptor, ref byte[] buffer, int timeout) => Get(portDescriptor).Read(buffer.Length, ref buffer, timeout);

        public static void Close(int portDescriptor)
        {
            PortBase port;
            lock (_ports)
            {
                if (!_ports.Remove(portDescriptor, out port))
                    return;
            }
            port.Close();
        }

        /// <summary>Force-closes every open port and returns their handles.</summary>
        public static List<int> CloseAllOpenPorts()
        {
            List<KeyValuePair<int, PortBase>> open;
            lock (_ports)
            {
                open = _ports.ToList();
                _ports.Clear();
            }
            foreach (var p in open)
                p.Value.Close(true);
            return open.Select(p => p.Key).ToList();
        }

        private static PortBase Get(int portDescriptor)
        {
            lock (_ports)
            {
                if (_ports.TryGetValue(portDescriptor, out var port))
                    return port;
            }
            throw new ArgumentException($"Port handle {portDescriptor} is not open");
        }
    }
}
