/*
 * Polls an AF1 flow sensor through its driver and publishes flow and temperature as two
 * single-value probes. Each Update reads serial, version and address only until each has been read
 * once, and reads flow and temperature every time. The device counts as available only when all
 * five values are present. On success, the read address is written back to the Modbus client, the
 * two probes are created on first use and refreshed. Every Update ends by raising OnUpdateDone.
 * Logging, properties, adjustment and relays are not offered and return empty, error, NotSupported
 * or false.
 */
using AlleRen.Model.Monitoring.A3000F;
using AlleRen.Model.Monitoring.Probes;
using AlleRen.Model.Monitoring.Values;
using wDevicePortable.Driver.Enums;
using wExtDriverPortable.FlowSensor;
using wExtDriverPortable.Modbus;

namespace AlleRen.Model.Monitoring;

public class MeasureDeviceAF1 : BaseDevice
{
    public AF1 Driver { get; }

    public MeasureDeviceAF1(
        int sqlId,
        int intervall,
        List<int> usedProbes,
        string portType,
        string portAddr,
        int devAddr)
        : base(sqlId, intervall, usedProbes)
    {
        var driverType = ParseDriverName(portType);
        // The port type string is turned into a driver type by the base class helper, and the
        // configured device address is handed to the driver as a byte.
        Driver = new AF1(driverType, portAddr, (byte)devAddr);
        // Stays false until the first Update in which every read returns a value.
        Available = false;
    }

    /// <summary>
    /// Identity values are cached across Update calls. Null means not read successfully yet, so a
    /// failed read is retried on the next Update.
    /// </summary>
    private string? _readSerial;
    private string? _readVersion;
    private byte? _readAddr;

    public override void Update()
    {
        _readSerial ??= Driver.ReadSerial();
        _readVersion ??= Driver.ReadVersion();
        _readAddr ??= Driver.ReadAddress();

        var readFlow = Driver.ReadFlow();
        var readTemp = Driver.ReadTemperature();

        // A null from any read, cached or fresh, marks the whole device unavailable for this cycle
        // and leaves the probe values as they were.
        Available = AllNotNull(_readSerial, _readVersion, _readAddr, readFlow, readTemp);

        if (Available)
        {
            Serial = _readSerial!;
            Description = "AF1";
            ((ModbusRTUClient)Driver).ModbusAddress = _readAddr!.Value;

            // Probes are built only once. Index 0 is always flow and index 1 is temperature, and
            // the fixed indices below depend on that order.
            if (Probes.Count == 0)
            {
                // Add flow probe
                var flowProbe = new MeasureProbe();
                flowProbe.Values.Add(new MeasureValue { Type = MeasurePointType.Flow });
                Probes.Add(flowProbe);

                // Add temp probe
                var tempProbe = new MeasureProbe();
                tempProbe.Values.Add(new MeasureValue { Type = MeasurePointType.Temperature });
                Probes.Add(tempProbe);
            }

            Probes[0].Serial = Serial;
            Probes[0].Values[0].Value = readFlow!.Value;

            Probes[1].Serial = Serial;
            Probes[1].Values[0].Value = readTemp!.Value;
        }

        // Raised whether or not the reads succeeded, with the UTC timestamp passed through
        // RoundDown with a one-second span.
        OnUpdateDone(new UpdateDoneEventArgs
        {
            Result = Available,
            TimeStamp = DateTime.UtcNow.RoundDown(TimeSpan.FromSeconds(1)),
            StatusMsg = Available ? "OK" : "Communication failed"
        });
    }

    public override void Check()
    {
    }

    public override List<Model.Database.Value> GetLogData(DateTime from, DateTime to)
    {
        return new();
    }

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
        return AdjustCommandResult.Success(RfAdjustCommand.ReadAdjustInfo, new AdjustInfoEmpty(type).SerializeReadParameter());
    }

    public override AdjustCommandResult Acquire(byte probeIndex, MeasurePointType type, float refValue, bool returnAdjustInfos)
    {
        return AdjustCommandResult.Error(RfAdjustCommand.Acquire, AdjustStatus.NotSupported);
    }

    public override AdjustCommandResult DeleteAcquired(byte prbIdx, MeasurePointType mpType, byte ptIdx, bool returnInfos)
    {
        return AdjustCommandResult.Error(RfAdjustCommand.DeleteAcquired, AdjustStatus.NotSupported);
    }

    public override AdjustCommandResult Adjust(byte probeIndex, MeasurePointType type, bool returnAdjustInfos, bool deleteAcquiredPoints, DateTime adjustDate)
    {
        return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.NotSupported);
    }

    public override AdjustCommandResult AcquireAdjust(byte probeIndex, MeasurePointType type, float refValue, bool returnAdjustInfos, bool deleteAcquiredPoints, DateTime adjustDate)
    {
        return AdjustCommandResult.Error(
            RfAdjustCommand.Acquire,
            AdjustStatus.NotSupported);
    }

    public override AdjustCommandResult DeleteUserAdjust(byte probeIndex, MeasurePointType type, bool returnAdjustInfos, DateTime deleteDate)
    {
        return AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust, AdjustStatus.NotSupported);
    }

    public override bool SwitchRelais(int probeIndex, int value)
    {
        return false;
    }
}
