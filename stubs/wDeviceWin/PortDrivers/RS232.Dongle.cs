// Stand-in for the maker's dongle search on Linux (wDeviceWin.PortDrivers.RS232): finds the AMB8665 radio dongle only where
// the file named by RF_DONGLE_FILE describes one (see wDevicePortable/Wireless/RfDongleFile.cs); otherwise there is none (null).
using wDevicePortable.Wireless;

namespace wDeviceWin.PortDrivers
{
    public partial class RS232
    {
        public static string GetExactlyOneAmb8665DongleLinuxBeaglebord()
        {
            return RfDongleFile.Load()?.Port;
        }
    }
}
