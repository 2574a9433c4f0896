/*
 * Polls a generic Modbus device described by a ModbusDeviceConfig. Each Update reads the optional
 * serial item and the optional coil item, then reads every configured measurepoint in order. The
 * results are published as one single-value probe per measurepoint. The device counts as available
 * when at least one measurepoint is not NaN, and every Update, successful or not, ends with an
 * UpdateDone event. Property, adjustment, log and relay requests are answered with errors or empty
 * results.
 */
using AlleRen.Model.Monitoring.A3000F;
using AlleRen.Model.Monitoring.Probes;
using AlleRen.Model.Monitoring.Values;
using wDevicePortable.Driver.Enums;

namespace AlleRen.Model.Monitoring.OEMDevices;

public class MeasureDeviceModbus : BaseDevice
{
    /// <summary>
    /// Read on every Update, so a config swapped in by UpdateConfig takes effect at the next poll.
    /// </summary>
    private ModbusDeviceConfig _config;

    public wExtDriverPortable.InputModule.UniversalModbusDevice Driver
    {
        get;
    }

    // Begin
    public MeasureDeviceModbus(int sqlid, int intervall, List<int> usedProbes, string portType, string portAddr, ModbusDeviceConfig config) : base(sqlid, intervall, usedProbes)
    {
        var drvType = ParseDriverName(portType);
        // The driver is built with 1 as its last argument for every instance.
        Driver = new wExtDriverPortable.InputModule.UniversalModbusDevice(drvType, portAddr, 1);
        _config = config;

        // Stays false until an Update gets at least one reading that is not NaN.
        Available = false;
    }

    public void UpdateConfig(ModbusDeviceConfig config)
    {
        // A config is only accepted when its DeviceName equals the current one. Otherwise the call
        // is ignored and the old config stays.
        if (config.DeviceName == _config.DeviceName)
        {
            _config = config;
        }
    }

    // Update
    public override void Update()
    {
        // Serial is reset to "0" first, so a config without a Serial item reports "0".
        ReadSerial();
        WriteSingleCoil();
        var results = new List<float>();
        for (var i = 0; i < _config.Measurepoints.Length; i++)
        {
            // Each result lines up by index with its measurepoint, which the probe loops below
            // rely on.
            results.Add(Driver.ReadInput(_config.Measurepoints[i]));
        }

        // With no measurepoints the list is empty, AllNaN returns true and the device is reported
        // unavailable.
        Available = !AllNaN(results);

        if (Available)
        {
            // Probes are built in measurepoint order, and again when a new config changed the number
            // of measurepoints. Polls index them by position, so the probe list and Measurepoints
            // must keep the same length.
            if (Probes.Count != _config.Measurepoints.Length)
            {
                // Old probes and their values are dropped. Each new probe's single value takes its
                // type from the measurepoint's MeasurepointTyp, cast through ushort.
                Probes.Clear();
                for (var i = 0; i < _config.Measurepoints.Length; i++)
                {
                    var newProbe = new MeasureProbe();
                    newProbe.Values.Add(new MeasureValue
                    {
                        Type = (MeasurePointType)(ushort)_config.Measurepoints[i].MeasurepointTyp
                    });
                    Probes.Add(newProbe);
                }
            }

            for (var i = 0; i < _config.Measurepoints.Length; i++)
            {
                // Probe serials are positions counted from one: "1", "2" and so on.
                Probes[i].Serial = (i + 1) + string.Empty;
                Probes[i].Values[0].Value = results[i];
            }
        }

        // The time stamp is the current UTC time rounded down to the whole second.
        OnUpdateDone(new UpdateDoneEventArgs
        {
            Result = Available,
            TimeStamp = DateTime.UtcNow.RoundDown(TimeSpan.FromSeconds(1)),
            StatusMsg = Available ? "OK" : "Communication failed"
        });
    }

    private void ReadSerial()
    {
        Serial = "0";
        if (_config.Serial != null)
        {
            Serial = Driver.ReadString(_config.Serial);
        }
    }

    private void WriteSingleCoil()
    {
        if (_config.CoilData != null)
        {
            Driver.ReadString(_config.CoilData);
        }
    }

    // Public functions
    public override void Check()
    {
        _ = Available;
    }

    /// <summary>
    /// Counts values whose text form is "NaN". Returns true only when every value is NaN, which
    /// includes the empty list.
    /// </summary>
    private static bool AllNaN(List<float> objs)
    {
        var nanCount = 0;
        foreach (var obj in objs)
        {
            if (obj.ToString() == "NaN")
            {
                nanCount++;
            }
        }

        return nanCount == objs.Count;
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

    public override List<Database.Value> GetLogData(DateTime from, DateTime to)
    {
        // No log is kept, so every range yields an empty list.
        return [];
    }

    public override bool SwitchRelais(int probeIndex, int value)
    {
        // NOT SUPPORTED
        return false;
    }
}
