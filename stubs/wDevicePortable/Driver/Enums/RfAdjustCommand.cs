// Stands in for the maker's wDevicePortable driver enums (wDevicePortable.Driver.Enums), written from how the
// converter uses them. The six adjust operations (named like the BaseDevice methods they select), read as one byte
// from the web-service command and written back as one byte in the AdjustCommandResult.
namespace wDevicePortable.Driver.Enums
{
    public enum RfAdjustCommand : byte
    {
        ReadAdjustInfo = 0,
        Acquire = 1,
        DeleteAcquired = 2,
        Adjust = 3,
        AcquireAdjust = 4,
        DeleteUserAdjust = 5,
    }
}
