// Stands in for the maker's wDevicePortable driver enums (wDevicePortable.Driver.Enums), written from how the
// converter uses them. Result of an adjust operation, sent as one byte (AdjustCommandResult).
namespace wDevicePortable.Driver.Enums
{
    public enum AdjustStatus : byte
    {
        Undefined = 0,
        Success = 1,
        AccessError = 2,
        NotSupported = 3,
        AdjusterInit = 4,
        DeviceNoResponse = 5,
        Error = 6,
        Error_WriteParam = 7,
        InvalidArguments = 8,
        InvalidCommand = 9,
        InvalidProbeType = 10,
        NoneNeeded = 11,
        Rejected = 12,
        SavingError = 13,
        UserCleared = 14,
    }
}
