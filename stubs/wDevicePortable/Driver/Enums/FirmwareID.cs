// Stands in for the maker's wDevicePortable driver enums (wDevicePortable.Driver.Enums), written from how the
// converter uses them. Firmware ids of the devices; the converter relies on AHH = 1001, PF4 = 1004 and CRP = 1005
// (and uses 1003 for HP23 and 1007 for GPFG2 only as numbers), the rest are free.
namespace wDevicePortable.Driver.Enums
{
    public enum FirmwareID : ushort
    {
        BOOTLOADER = 1,

        RFLOGGERIII_V230 = 101,
        MINILOGGER_V230mini = 102,
        MINILOGGER_F230 = 103,
        MINILOGGER_RFIDF230 = 104,

        AHH = 1001,
        HF5 = 1002,
        PF4 = 1004,
        CRP = 1005,
        Pf5DiffP = 1006,
        HygroFlex = 1008,
        HygroLogNTF = 1009,
        FWID_RT_8014D6 = 1010,
        FWID_RT_8017 = 1011,
    }
}
