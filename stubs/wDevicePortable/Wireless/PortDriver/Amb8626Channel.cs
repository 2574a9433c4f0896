// Stand-in for the maker's AMB8626 radio channel enum (wDevicePortable.Wireless.PortDriver).
// The cloud sends channel numbers as plain bytes (around 106); 0 means "no channel". ch50Hz is the firmware-update channel.
namespace wDevicePortable.Wireless.PortDriver
{
    public enum Amb8626Channel : byte
    {
        ch50Hz = 100
    }
}
