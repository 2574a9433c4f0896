/*
 * Describes a Modbus device for MeasureDeviceModbus: optional items for serial, device name and
 * coil data, plus the ordered measurepoints to poll. GetRMS8ADC builds a preset with two inputs.
 */
using wExtDriverPortable.InputModule;

namespace AlleRen.Model.Monitoring.OEMDevices;

public class ModbusDeviceConfig
{
    public string FileName { get; set; }

    /// <summary>
    /// When null, the device reports serial "0".
    /// </summary>
    public ModbusDataItem Serial { get; set; }

    /// <summary>
    /// MeasureDeviceModbus.UpdateConfig compares this item to decide whether a new config may
    /// replace the current one.
    /// </summary>
    public ModbusDataItem DeviceName { get; set; }

    /// <summary>
    /// When null, the coil step of an update is skipped.
    /// </summary>
    public ModbusDataItem CoilData { get; set; }

    /// <summary>
    /// Order matters: probe i gets measurepoint i's reading, and its serial is i + 1.
    /// </summary>
    public ModbusMeasurepointExtended[] Measurepoints { get; set; }

    public class ModbusMeasurepointExtended : ModbusMeasurepoint
    {
        public string Comment { get; set; }
    }

    public static ModbusDeviceConfig GetRMS8ADC()
    {
        // The preset sets no Serial or CoilData, so a device using it reports serial "0".
        var config = new ModbusDeviceConfig
        {
            FileName = "RMS8ADC",
            DeviceName = new ModbusDataItem
            {
                ModbusCommand = 4, Address = 3, Length = 2, DataType = 8
            },
        };
        var input1 = new ModbusMeasurepointExtended
        {
            InputRangeLow = 0,
            InputRangeHigh = 1000,
            OutputRangeLow = 0,
            OutputRangeHigh = 1,
            MeasurepointTyp = 0,
            Modbus = new ModbusDataItem
            {
                ModbusCommand = 4, Address = 40, Length = 1, DataType = 4
            },
        };
        // Identical to the first input except for the address: 41 instead of 40.
        var input2 = new ModbusMeasurepointExtended
        {
            InputRangeLow = 0,
            InputRangeHigh = 1000,
            OutputRangeLow = 0,
            OutputRangeHigh = 1,
            MeasurepointTyp = 0,
            Modbus = new ModbusDataItem
            {
                ModbusCommand = 4, Address = 41, Length = 1, DataType = 4
            }
        };
        config.Measurepoints = [input1, input2];
        return config;
    }
}
