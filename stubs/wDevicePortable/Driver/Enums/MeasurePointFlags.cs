// Stands in for the maker's wDevicePortable driver enums (wDevicePortable.Driver.Enums), written from how the
// converter uses them. Per-value flags, combined with | and sent as one byte.
namespace wDevicePortable.Driver.Enums
{
    [Flags]
    public enum MeasurePointFlags : byte
    {
        None = 0,
        Offset = 1,
        Simulator = 2,
    }
}
