/*
 * Polls a BF2 pressure sensor and publishes pressure and temperature as two single-value probes.
 * Update caches the numeric serial and address once read, and reads pressure and temperature on
 * every call. The device is marked available only when all four values are present. Check runs
 * separately and, while the device is available, makes sure the sensor reports in bar, rewriting
 * the unit when it does not. The remaining overrides offer no logging, properties, adjustment or
 * relays.
 */
using AlleRen.Model.Monitoring.A3000F;
using AlleRen.Model.Monitoring.Probes;
using AlleRen.Model.Monitoring.Values;
using wDevicePortable.Driver.Enums;
using wExtDriverPortable.PressureSensor;

namespace AlleRen.Model.Monitoring;

public class MeasureDeviceBF2 : BaseDevice
{
    public BF2 Driver { get; }

    public MeasureDeviceBF2(int sqlId, int intervall, List<int> usedProbes, string portType, string portAddr, int devAddr) : base(
        sqlId, intervall, usedProbes)
    {
        var driverType = ParseDriverName(portType);
        Driver = new BF2(driverType, portAddr, (byte)devAddr);
        Available = false;
    }

    /// <summary>
    /// Null until a read succeeds. Serial and address then persist across Update calls, while Check
    /// clears the unit again after rewriting it.
    /// </summary>
    private uint? _readSerial;
    private byte? _readAddr;
    private BF2.Unit? _readUnit;

    public override void Update()
    {
        _readSerial ??= Driver.ReadSerial();
        _readAddr ??= Driver.ReadAddress();

        var pressure = Driver.ReadPressure();
        var temp = Driver.ReadTemperature();

        // Pressure and temperature are re-read every cycle, so one failed read makes this cycle
        // unavailable even though the cached identity values remain.
        Available = AllNotNull(_readSerial, _readAddr, pressure, temp);

        if (Available)
        {
            // The uint serial is published as its decimal text, for example 1234567 becomes
            // "1234567".
            Serial = _readSerial.ToString()!;
            Description = "BF2";
            Driver.Address = _readAddr!.Value;

            // Created only on the first successful Update, with index 0 for pressure and index 1
            // for temperature, matching the fixed indices used just below.
            if (Probes.Count == 0)
            {
                var pressProbe = new MeasureProbe();
                pressProbe.Values.Add(new MeasureValue { Type = MeasurePointType.Pressure });
                Probes.Add(pressProbe);

                var tempProbe = new MeasureProbe();
                tempProbe.Values.Add(new MeasureValue { Type = MeasurePointType.Temperature });
                Probes.Add(tempProbe);
            }

            Probes[0].Serial = Serial;
            Probes[0].Values[0].Value = pressure!.Value;

            Probes[1].Serial = Serial;
            Probes[1].Values[0].Value = temp!.Value;
        }

        OnUpdateDone(new UpdateDoneEventArgs
        {
            Result = Available,
            TimeStamp = DateTime.UtcNow.RoundDown(TimeSpan.FromSeconds(1)),
            StatusMsg = Available ? "OK" : "Communication failed"
        });
    }

    public override void Check()
    {
        // Unit handling is skipped while the device is not answering, so it waits until an Update
        // has succeeded.
        if (Available)
        {
            // Check unit
            _readUnit ??= Driver.ReadUnit();
            // A failed unit read leaves the cache null, and the read is retried on the next Check.
            if (_readUnit.HasValue)
            {
                if (_readUnit != BF2.Unit.bar)
                {
                    Driver.WriteUnit(BF2.Unit.bar);
                    _readUnit = null; // Invalidate current value; double check in next Check() call
                }
            }
        }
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
        // Reports success with an empty adjust-info payload for the requested measure type, while
        // every adjust action below is refused as NotSupported.
        return AdjustCommandResult.Success(RfAdjustCommand.ReadAdjustInfo, new AdjustInfoEmpty(type).SerializeReadParameter());
    }

    public override AdjustCommandResult Acquire(byte probeIndex, MeasurePointType type, float refValue,
        bool returnAdjustInfos)
    {
        return AdjustCommandResult.Error(RfAdjustCommand.Acquire, AdjustStatus.NotSupported);
    }

    public override AdjustCommandResult DeleteAcquired(byte prbIdx, MeasurePointType mpType, byte ptIdx, bool returnInfos)
    {
        return AdjustCommandResult.Error(RfAdjustCommand.DeleteAcquired, AdjustStatus.NotSupported);
    }

    public override AdjustCommandResult Adjust(byte probeIndex, MeasurePointType type, bool returnAdjustInfos,
        bool deleteAcquiredPoints, DateTime adjustDate)
    {
        return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.NotSupported);
    }

    public override AdjustCommandResult AcquireAdjust(byte probeIndex, MeasurePointType type, float refValue,
        bool returnAdjustInfos, bool deleteAcquiredPoints, DateTime adjustDate)
    {
        return AdjustCommandResult.Error(
            RfAdjustCommand.Acquire,
            AdjustStatus.NotSupported);
    }

    public override AdjustCommandResult DeleteUserAdjust(byte probeIndex, MeasurePointType type, bool returnAdjustInfos,
        DateTime deleteDate)
    {
        return AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust, AdjustStatus.NotSupported);
    }

    public override bool SwitchRelais(int probeIndex, int value)
    {
        return false;
    }
}
