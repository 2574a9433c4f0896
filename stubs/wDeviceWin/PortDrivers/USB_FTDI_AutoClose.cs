// Stand-in for the maker's auto-closing USB-FTDI port driver; behaves as USB_FTDI (see RS232_AutoClose).
namespace wDeviceWin.PortDrivers
{
    public class USB_FTDI_AutoClose : USB_FTDI
    {
        public USB_FTDI_AutoClose(int hnd, string address) : base(hnd, address)
        {
        }
    }
}
