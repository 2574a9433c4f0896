// Stand-in for the maker's USB-FTDI port driver: the FTDI adapter's serial device
// (e.g. "/dev/ttyUSB0"), opened through System.IO.Ports like RS232.
namespace wDeviceWin.PortDrivers
{
    public partial class USB_FTDI : RS232
    {
        public USB_FTDI(int hnd, string address) : base(hnd, address)
        {
        }
    }
}
