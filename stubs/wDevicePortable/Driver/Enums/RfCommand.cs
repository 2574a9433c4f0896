// Stands in for the maker's wDevicePortable driver enums (wDevicePortable.Driver.Enums), written from how the
// converter uses them. Command byte of radio telegrams (INIT..FW_UPDATE) and of web-service commands (the rest);
// every value is distinct because several of them share a switch.
namespace wDevicePortable.Driver.Enums
{
    public enum RfCommand : byte
    {
        INIT = 1,
        MEAS = 2,
        SYNC = 3,
        LOGDATA = 4,
        FW_UPDATE = 5,

        DeviceDiscovery = 6,
        GetDeviceIp = 7,
        GetSupportedDevices = 8,
        GetWebCamImage = 9,
        PairingRequest = 10,
        ReadDeviceProperties = 11,
        ReadLogData = 12,
        RfAdjust = 13,
        RfDeviceInit = 14,
        RfInitEnable = 15,
        SetRFAssignment = 16,
        SwitchRelais = 17,
        UpdateEncryption = 18,
        UpdateFirmware = 19,
        UpdateMonitoringConfig = 20,
        WriteDeviceProperties = 21,
    }
}
