/*
 * Polls a sixteen-channel input module over the given port and device address. Each Update reads
 * all inputs in one call. When the read succeeds, the inputs are published as sixteen single-value
 * temperature probes with a fixed description and serial "0". Every Update ends with an UpdateDone
 * event carrying the outcome. Property, adjustment, log and relay requests fail or return empty
 * results.
 */
using AlleRen.Model.Monitoring.A3000F;
using AlleRen.Model.Monitoring.Probes;
using AlleRen.Model.Monitoring.Values;
using wDevicePortable.Driver.Enums;

namespace AlleRen.Model.Monitoring.OEMDevices;

public class MeasureDeviceRedLion16TC : BaseDevice
{
    /// <summary>
    /// A fixed name, set on the first Update and used as the device description.
    /// </summary>
    private string _readName;

    public wExtDriverPortable.InputModule.RedLion16TC Driver
    {
        get;
    }

    // Begin
    public MeasureDeviceRedLion16TC(int sqlid, int intervall, List<int> usedProbes, string portType, string portAddr, int devAddr) : base(sqlid, intervall, usedProbes)
    {
        var drvType = ParseDriverName(portType);
        // The device address is narrowed to a byte, so only 0 to 255 keep their value.
        Driver = new wExtDriverPortable.InputModule.RedLion16TC(drvType, portAddr, (byte)devAddr);

        Available = false;
    }

    // Update
    public override void Update()
    {
        _readName ??= "RedLion E3-16ISOTC";

        var arrayValue = Driver.ReadInputs();
        // Availability is decided by AllNotNull over the fixed name and the array just read.
        Available = AllNotNull(_readName, arrayValue);

        if (Available)
        {
            Serial = "0";
            Description = _readName;

            // Probes are created once, on the first successful read, and kept for the life of the
            // object.
            if (Probes.Count == 0)
            {
                // Every probe holds exactly one temperature value, at index 0.
                for (var i = 0; i < 16; i++)
                {
                    var newProbe = new MeasureProbe();
                    newProbe.Values.Add(new MeasureValue
                    {
                        Type = MeasurePointType.Temperature
                    });
                    Probes.Add(newProbe);
                }
            }

            // The array is read at indices 0 to 15, so a successful read must return at least
            // sixteen values.
            for (var i = 0; i < 16; i++)
            {
                // Serials name the channel counted from one, "1" to "16".
                Probes[i].Serial = (i + 1).ToString();
                Probes[i].Values[0].Value = arrayValue[i];
            }
        }

        // The time stamp is the current UTC time rounded down to the whole second. The status text
        // is "OK" or "Communication failed".
        OnUpdateDone(new UpdateDoneEventArgs
        {
            Result = Available,
            TimeStamp = DateTime.UtcNow.RoundDown(TimeSpan.FromSeconds(1)),
            StatusMsg = Available ? "OK" : "Communication failed"
        });
    }

    // Public functions
    public override void Check()
    {
        // Only reads Available; nothing else is checked here.
        _ = Available;
    }

    // Web API
    public override PropertyCommandResult ReadProperties()
    {
        // NOT SUPPORTED
        return PropertyCommandResult.Error();
    }

    public override PropertyCommandResult WriteProperties(byte[] data)
    {
        // NOT SUPPORTED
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
