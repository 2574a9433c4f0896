// Stand-in for the maker's auto-closing TCP port driver. Every TCP port of this stand-in drops its
// connection on Port.Close, so it behaves as TCP.
namespace wDeviceWin.PortDrivers
{
    public class TCP_AutoClose : TCP
    {
        public TCP_AutoClose(int hnd, string address) : base(hnd, address)
        {
        }
    }
}
