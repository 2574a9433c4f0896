// Stand-in for the maker's port layer: base class of every port type that Port.Open creates
// (serial, TCP serial bridge, CAN forwarding node ...).
namespace wDevicePortable.PortDriver
{
    public abstract class PortBase
    {
        /// <summary>The handle Port.Open gave this port.</summary>
        protected readonly int Handle;

        protected PortBase(int hnd)
        {
            Handle = hnd;
        }

        public abstract string Address { get; }

        public abstract bool IsOpen { get; }

        public abstract Port.OpenResult Open(int maxWait);

        public abstract void Close();

        public abstract void Close(bool forcedClose);

        /// <summary>Reads up to length bytes into data within timeout ms; returns the count read.</summary>
        public abstract int Read(int length, ref byte[] data, int timeout);

        public abstract int Write(byte[] data);

        public abstract void SetConfig(string config);
    }
}
