// Stands in for the maker's wDevicePortable driver enums (wDevicePortable.Driver.Enums), written from how the
// converter uses them. Device state sent as one byte with each collector update.
namespace wDevicePortable.Driver.Enums
{
    public enum DeviceStatusFlags : byte
    {
        Normal = 0,
    }
}
