// Stands in for the maker's wDevicePortable driver enums (wDevicePortable.Driver.Enums), written from how the
// converter uses them. Device id in the UDP discovery answer.
namespace wDevicePortable.Driver.Enums
{
    public enum DeviceType : ushort
    {
        CollectorII = 1,
    }
}
