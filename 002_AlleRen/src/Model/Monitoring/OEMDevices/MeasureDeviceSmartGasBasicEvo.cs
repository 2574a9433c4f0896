/*
 * Polls a CO2 sensor over the given port and device address. Serial and type text are read once
 * and cached, while CO2 and internal temperature are read on every Update. When all four pass the
 * availability check, the sensor is published as one probe holding a CO2 value and a temperature
 * value. Its serial is normalized to digits. Each Update raises UpdateDone with the result, and
 * property, adjustment, log and relay requests fail or return empty results.
 */
using AlleRen.Model.Monitoring.A3000F;
using AlleRen.Model.Monitoring.Probes;
using AlleRen.Model.Monitoring.Values;
using wDevicePortable.Driver.Enums;

namespace AlleRen.Model.Monitoring.OEMDevices;

public class MeasureDeviceSmartGasBasicEvo : BaseDevice
{
    /// <summary>
    /// The cached raw serial text. It stays null, and is asked for again on the next Update, until
    /// the driver returns one.
    /// </summary>
    private string _readSerial;
    /// <summary>
    /// The cached type text, retried the same way and used as the description.
    /// </summary>
    private string _readType;

    public wExtDriverPortable.CO2Sensor.SmartGasBasicEvo Driver
    {
        get;
    }

    // Begin
    public MeasureDeviceSmartGasBasicEvo(int sqlId, int intervall, List<int> usedProbes, string portType, string portAddr, int devAddr) : base(sqlId, intervall, usedProbes)
    {
        var drvType = ParseDriverName(portType);
        Driver = new wExtDriverPortable.CO2Sensor.SmartGasBasicEvo(drvType, portAddr, (byte)devAddr);

        Available = false;
    }

    // Update
    public override void Update()
    {
        if (_readSerial == null)
        {
            var tmpRead0 = Driver.ReadSerial();
            _readSerial = tmpRead0;
        }

        if (_readType == null)
        {
            var tmpRead1 = Driver.ReadType();
            _readType = tmpRead1;
        }

        // Both measurements are read even while serial or type is still missing, and the
        // availability check then fails.
        var valueCO2 = Driver.ReadCO2();
        var valueTemp = Driver.ReadInternalTemp();

        // The nullable readings are only dereferenced below when this check passes.
        Available = AllNotNull(_readSerial, _readType, valueCO2, valueTemp);

        if (Available)
        {
            // The conversion runs on each successful Update, from the cached text.
            Serial = ConvertSerial(_readSerial);
            Description = _readType;

            if (Probes.Count == 0)
            {
                // One probe carries both readings: CO2 at value index 0 and temperature at index
                // 1, the order the assignments below rely on.
                var newProbe = new MeasureProbe();
                newProbe.Values.Add(new MeasureValue
                {
                    Type = MeasurePointType.CO2
                });
                newProbe.Values.Add(new MeasureValue
                {
                    Type = MeasurePointType.Temperature
                });
                Probes.Add(newProbe);
            }

            // The probe takes the device's converted serial.
            Probes[0].Serial = Serial;
            Probes[0].Values[0].Value = valueCO2.Value;
            Probes[0].Values[1].Value = valueTemp.Value;
        }

        OnUpdateDone(new UpdateDoneEventArgs
        {
            Result = Available,
            TimeStamp = DateTime.UtcNow.RoundDown(TimeSpan.FromSeconds(1)),
            StatusMsg = Available ? "OK" : "Communication failed"
        });
    }

    /// <summary>
    /// Removes hyphens and parses the rest as an unsigned 32-bit number. Example: "12-0345" becomes
    /// "120345" and "00-12" becomes "12", since leading zeros are lost. Text that then does not
    /// parse, or exceeds 4294967295, gives "?".
    /// </summary>
    private static string ConvertSerial(string serial)
    {
        // Clean and convert manipulate serial as an UINT
        if (uint.TryParse(serial.Replace("-", string.Empty), out var ser))
        {
            return ser.ToString();
        }

        return "?";
    }

    // Public functions
    public override void Check()
    {
    }

    public override List<Database.Value> GetLogData(DateTime from, DateTime to)
    {
        // No log is kept, so every range yields an empty list.
        return [];
    }

    // Web API
    public override PropertyCommandResult ReadProperties()
    {
        return PropertyCommandResult.Error();
    }

    public override PropertyCommandResult WriteProperties(byte[] data)
    {
        return PropertyCommandResult.Error();
    }

    public override AdjustCommandResult ReadAdjustInfo(byte probeIndex, MeasurePointType type)
    {
        // Adjust info succeeds with an empty record for the requested type, while every other
        // adjust command fails.
        return AdjustCommandResult.Success(RfAdjustCommand.ReadAdjustInfo, new AdjustInfoEmpty(type).SerializeReadParameter());
    }

    public override AdjustCommandResult Acquire(byte probeIndex, MeasurePointType type, float refValue, bool returnAdjustInfos)
    {
        // NOT SUPPORTED
        return AdjustCommandResult.Error(RfAdjustCommand.Acquire);
    }

    public override AdjustCommandResult DeleteAcquired(byte prbIdx, MeasurePointType mpType, byte ptIdx, bool returnInfos)
    {
        // NOT SUPPORTED
        return AdjustCommandResult.Error(RfAdjustCommand.DeleteAcquired);
    }

    public override AdjustCommandResult Adjust(byte probeIndex, MeasurePointType type, bool returnAdjustInfos, bool deleteAcquiredPoints, DateTime adjustDate)
    {
        // NOT SUPPORTED
        return AdjustCommandResult.Error(RfAdjustCommand.Adjust);
    }

    /// <summary>
    /// The combined acquire-and-adjust reports its failure under the Acquire command.
    /// </summary>
    public override AdjustCommandResult AcquireAdjust(byte probeIndex, MeasurePointType type, float refValue, bool returnAdjustInfos, bool deleteAcquiredPoints,
        DateTime adjustDate)
    {
        // NOT SUPPORTED
        return AdjustCommandResult.Error(RfAdjustCommand.Acquire);
    }

    public override AdjustCommandResult DeleteUserAdjust(byte probeIndex, MeasurePointType type, bool returnAdjustInfos, DateTime deleteDate)
    {
        // NOT SUPPORTED
        return AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust);
    }

    public override bool SwitchRelais(int probeIndex, int value)
    {
        // NOT SUPPORTED
        return false;
    }
}
