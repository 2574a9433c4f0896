using System.Text;
using wExtDriverPortable.Modbus;

namespace wExtDriverPortable.CO2Sensor;

/// <summary>
/// Client for the SmartGasBasicEvo CO2 sensor.
/// Provides methods for reading sensor information, identifying the device,
/// and reading CO2 concentration, temperature, and status.
/// </summary>
/// <param name="portType">Type of port to use for communication</param>
/// <param name="portAddress">Address of the port</param>
/// <param name="modbusAddress">Modbus address of the device</param>
public class SmartGasBasicEvo(Type portType, string portAddress, byte modbusAddress) : ModbusRTUClient(portType, portAddress, "19200,n,8,1", modbusAddress)
{
    /// <summary>
    /// Represents the device status flags.
    /// </summary>
    /// <param name="status">Raw status code from <see cref="ReadStatus"/></param>
    public class Status(ushort status)
    {
        private readonly ushort _Status = status;
        /// <summary>
        /// Each flag is one bit from bit 0 upward, e.g. status 0x0082 sets Warmup and MW_ok.
        /// </summary>
        public bool TestFlag => (_Status & 1) != 0;
        public bool Warmup => (_Status & 2) != 0;
        public bool Syserr => (_Status & 4) != 0;
        public bool Alarm => (_Status & 8) != 0;
        public bool Warn => (_Status & 16) != 0;
        public bool Startup => (_Status & 32) != 0;
        public bool Korr => (_Status & 64) != 0;
        public bool MW_ok => (_Status & 128) != 0;
        public bool Inc => (_Status & 256) != 0;
        public bool Ex => (_Status & 512) != 0;
        public bool Tox => (_Status & 1024) != 0;
        public bool MW_aktiv => (_Status & 2048) != 0;
        public bool EEP_error => (_Status & 4096) != 0;
        public bool WDG_Warn => (_Status & 8192) != 0;
        public bool Power_On => (_Status & 16384) != 0;
        public bool reserverd => (_Status & 32768) != 0;
    }

    private ushort? _Unit = null;
    /// <summary>
    /// Identifies whether the device exists
    /// </summary>
    /// <returns>true if the device was found, false otherwise</returns>
    public bool Identify()
    {
        var adr = ReadModbusAddress();
        // False both when the read fails and when the device reports an address other than the
        // configured one.
        return adr.HasValue && adr.Value == ModbusAddress;
    }
    /// <summary>
    /// Reads the serial number of the sensor
    /// </summary>
    /// <returns>Serial number in format YYYY-WW-SSS or null on failure</returns>
    public string? ReadSerial()
    {
        var serials = ReadHoldingRegisters(0x86, 4);
        // The first word is text, the second word's two bytes are each padded to two digits, and
        // the third word is padded to three digits; values above those widths print in full.
        return serials != null ? $"{Encoding.UTF8.GetString(serials[0].GetModbusBytes())}-{serials[1].GetModbusBytes()[0]:00}{serials[1].GetModbusBytes()[1]:00}-{serials[2]:000}" : null;
    }
    /// <summary>
    /// Reads the firmware version
    /// </summary>
    /// <returns>Firmware version string or null on failure</returns>
    public string? ReadVersion()
    {
        var versions = ReadHoldingRegisters(0x84, 2);
        if (versions != null)
        {
            var bytes = versions.SelectMany(w => w.GetModbusBytes()).ToArray();
            // Trim removes only whitespace padding around the text.
            return Encoding.UTF8.GetString(bytes).Trim();
        }
        return null;
    }
    /// <summary>
    /// Reads the sensor type
    /// </summary>
    /// <returns>Type string or null on failure</returns>
    public string? ReadType()
    {
        var types = ReadHoldingRegisters(0x80, 4);
        if (types != null)
        {
            var bytes = types.SelectMany(w => w.GetModbusBytes()).ToArray();
            return Encoding.UTF8.GetString(bytes).Trim();
        }
        return null;
    }
    /// <summary>
    /// Reads the device status as defined in Modbus_Register-Map.pdf
    /// </summary>
    /// <returns>Status object or null on failure</returns>
    public Status? ReadStatus()
    {
        var r = ReadHoldingRegister(9);
        return r != null ? new Status((ushort)r) : null;
    }
    /// <summary>
    /// Reads CO2 concentration in PPM
    /// </summary>
    /// <returns>CO2 concentration in parts per million or null on failure</returns>
    public float? ReadCO2()
    {
        // The unit is read only until one read succeeds and is then kept for this instance, so a
        // failed unit read is retried on the next call.
        _Unit ??= ReadUnit();
        var konz = ReadKonz();
        if (_Unit.HasValue && konz.HasValue)
        {
            switch (_Unit.Value)
            {
                // Raw values are scaled by the unit code, e.g. code 1 with raw 2500 gives 25.0 and
                // code 4 with raw 3 gives 30.0; any unit code outside 1 to 6 returns null.
                case 1: return konz * 0.01f;
                case 2: return konz * 0.1f;
                case 3: return konz * 1.0f;
                case 4: return konz * 10.0f;
                case 5: return konz * 100.0f;
                case 6: return konz * 1000.0f;
                default: break;
            }
        }
        return null;
    }
    /// <summary>
    /// Reads unit of CO2 concentration
    /// </summary>
    /// <returns>Unit value or null on failure</returns>
    /// <remarks>
    /// 1 = ppmv = 10-3Vol%
    /// 2 = ppmv = 10-4Vol%
    /// 3 = Vol%
    /// 4 = g/m³
    /// 5 = kg/m³
    /// 6 = g/kg
    /// </remarks>
    public ushort? ReadUnit()
    {
        var r = ReadHoldingRegister(79);
        // Only the low byte of the register is kept, so 0x0103 gives unit 3.
        return r != null ? (ushort)(byte)r : null;
    }
    /// <summary>
    /// Reads CO2 concentration
    /// </summary>
    /// <returns>CO2 concentration value or null on failure</returns>
    public short? ReadKonz()
    {
        var r = ReadHoldingRegister(10);
        // The register is taken as signed, so 0xFFFF reads as -1.
        return r != null ? (short)r : null;
    }
    /// <summary>
    /// Reads internal temperature in °C
    /// </summary>
    /// <returns>Temperature value or null on failure</returns>
    public float? ReadInternalTemp()
    {
        var r = ReadHoldingRegister(3);
        // Signed tenths of a degree, e.g. 235 gives 23.5 and 0xFF9C gives -10.0.
        return r != null ? (short)r / 10.0f : null;
    }
    /// <summary>
    /// Reads the Modbus address of the device
    /// </summary>
    /// <returns>Modbus address or null on failure</returns>
    public byte? ReadModbusAddress()
    {
        var adr = ReadHoldingRegister(0xC0);
        // Only the low byte of the register is returned.
        return adr != null ? (byte)adr : null;
    }
    /// <summary>
    /// Reads the sample tag time for calculating CO2 concentration
    /// </summary>
    /// <returns>Sample tag time value in seconds or null on failure</returns>
    public ushort? ReadIR4TagNeu()
    {
        return ReadHoldingRegister(0x47);
    }
    /// <summary>
    /// Reads CO2 span
    /// </summary>
    /// <returns>CO2 span value in PPM - tk4Ch0 or null on failure</returns>
    public ushort? ReadSpan()
    {
        return ReadHoldingRegister(0x54);
    }
}
