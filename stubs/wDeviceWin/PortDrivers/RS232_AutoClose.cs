// Stand-in for the maker's auto-closing RS-232 port driver. Every serial port of this stand-in
// closes the device on Port.Close, so it behaves as RS232.
namespace wDeviceWin.PortDrivers
{
    public class RS232_AutoClose : RS232
    {
        public RS232_AutoClose(int hnd, string address) : base(hnd, address)
        {
        }
    }
}
