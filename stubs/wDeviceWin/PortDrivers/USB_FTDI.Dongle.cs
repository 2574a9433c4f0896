// Stand-in for the maker's dongle search over FTDI USB (wDeviceWin.PortDrivers.USB_FTDI): finds the AMB8665 radio dongle only where
// the file named by RF_DONGLE_FILE describes one (see wDevicePortable/Wireless/RfDongleFile.cs); otherwise there is none (null).
using wDevicePortable.Wireless;

namespace wDeviceWin.PortDrivers
{
    public partial class USB_FTDI
    {
        public static string GetExactlyOneAmb8665Dongle()
        {
            return RfDongleFile.Load()?.Port;
        }
    }
}
