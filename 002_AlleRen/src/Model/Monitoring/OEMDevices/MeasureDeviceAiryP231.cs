using AlleRen.Model.Database;
using AlleRen.Model.Monitoring.A3000F;
using AlleRen.Model.Monitoring.OEMDevices;
using AlleRen.Model.Monitoring.Probes;
using AlleRen.Model.Monitoring.Values;

using wDevicePortable;
using wDevicePortable.Driver.Enums;
using wExtDriverPortable.Modbus;
using wExtDriverPortable.ParticleCounter;
using wDevicePortable.Extensions;

using static wExtDriverPortable.ParticleCounter.AiryP231;

namespace AlleRen.Model.Monitoring.OEMDevices;

/// <summary>
/// Represents a measure device of the type Airy P231.
/// </summary>
public class MeasureDeviceAiryP231 : BaseDevice
{
    #region Private fields

    private string? _readName;
    private uint? _readSerial;
    private byte? _readAddr;
    #endregion

    #region Public properties

    /// <summary>
    /// Airy P231 particle counter driver.
    /// </summary>
    public AiryP231 Driver { get; }
    #endregion

    #region Public methods

    /// <summary>
    /// Initializes a new instance of the <see cref="MeasureDeviceAiryP231"/> class.
    /// </summary>
    /// <param name="sqlId">The SQL ID of the device.</param>
    /// <param name="intervall">The polling interval in milliseconds.</param>
    /// <param name="usedProbes">A collection of probe serial numbers used by this device.</param> 
    /// <param name="portType">The type of port (e.g., Ethernet, RS232) used for communication.</param>
    /// <param name="portAddr">The address of the port (e.g., IP address for Ethernet, COM port for RS232).</param>
    /// <param name="devAddr">The Modbus RTU device address (<br/>
    /// 256: broadcast. This is not allowed when using a TCP interface.</param>
    public MeasureDeviceAiryP231(int sqlId, int intervall, List<int> usedProbes,
        string portType, string portAddr, int devAddr) : base(sqlId, intervall, usedProbes)
    {
        Type driverType = ParseDriverName(portType);
        // The cast wraps values above 255. For example, 256 becomes 0.
        Driver = new AiryP231(driverType, portAddr, (byte)devAddr);
        
        // Check does nothing until an Update has succeeded.
        Available = false;
    }

    /// <summary>
    /// Reads current particle counter data and updates associated probe values.
    /// </summary>
    public override void Update()
    {
        // Name, serial and address are kept once read successfully and are retried on each poll
        // until then. Counts and status are read on every poll.
        _readName ??= Driver.ReadProductName();

        _readSerial ??= Driver.ReadSerial();

        _readAddr ??= Driver.ReadAddress();

        uint? count1 = Driver.ReadCount1();
        uint? count2 = Driver.ReadCount2();
        Status? status = Driver.ReadStatus();

        Available = AllNotNull(_readName, _readSerial, _readAddr, count1, count2, status);

        if (Available)
        {
            // The address the device reports replaces the configured one for all later requests.
            Serial = _readSerial.ToString()!;
            Description = _readName;
            ((ModbusRTUClient)Driver).ModbusAddress = _readAddr!.Value;

            // Two probes are created once, sharing the device serial. Index 0 receives count 1 and
            // index 1 receives count 2, so their order must stay fixed.
            if (Probes.Count == 0)
            {
                MeasureProbe probe = new();
                probe.Values.Add(new MeasureValue()
                {
                    Type = MeasurePointType.ParticlesGe05μm
                });
                probe.Serial = Serial;

                Probes.Add(probe);

                probe = new();
                probe.Values.Add(new MeasureValue()
                {
                    Type = MeasurePointType.ParticlesGe05μm
                });
                probe.Serial = Serial;

                Probes.Add(probe);
            }

            // On a reported failure the device stays available, but both values become NaN instead
            // of keeping stale counts.
            bool statusOkay = StatusOkay(status);

            // A uint converted to float loses precision above 2^24. For example, 16,777,217
            // becomes 16,777,216.
            Probes[0].Values[0].Value = statusOkay ? count1!.Value : float.NaN;
            Probes[1].Values[0].Value = statusOkay ? count2!.Value : float.NaN;
        }

        // Raised on every poll, including failed ones, so listeners also see communication
        // failures.
        OnUpdateDone(new UpdateDoneEventArgs
        {
            Result = Available,
            TimeStamp = DateTime.UtcNow.RoundDown(TimeSpan.FromSeconds(1)),
            StatusMsg = Available ? "OK" : "Communication failed"
        });
    }

    /// <summary>
    /// Set device to counting mode and correct write sample time if required
    /// </summary>
    public override void Check()
    {
        // Available is only set by Update, so settings are written only after communication has
        // worked.
        if (Available)
        {
            // A failed read (null) counts as stopped, so the start command is written.
            if (Driver.ReadStartStopCounter() != true)
            {
                Driver.WriteStartStopCounter(true);
            }

            // A failed read is treated as 0, so no write follows.
            if (Driver.ReadHoldTime().GetValueOrDefault() != 0)
            {
                Driver.WriteHoldTime(0);
            }

            // A failed read gives 0, which triggers a write for any nonzero interval.
            // Convert.ToUInt16 rounds half to even (1.5 s becomes 2) and throws OverflowException
            // above 65535 s.
            if (Driver.ReadSampleTime().GetValueOrDefault() != Interval.TotalSeconds)
            {
                Driver.WriteSampleTime(Convert.ToUInt16(Interval.TotalSeconds));
            }
        }
    }
    #endregion

    #region Private methods

    /// <summary>
    /// Expects a non-null status. Update only calls this when all reads succeeded. Either failure
    /// flag makes both counts invalid.
    /// </summary>
    private static bool StatusOkay(Status? status)
    {
        if (status!.VacumPressureFailure)
            return false;

        if (status!.SensorFailure)
            return false;

        return true;
    }
    #endregion

    #region Not supported base methods

    /// <summary>
    /// Get log data
    /// </summary>
    /// <param name="from">From timestamp</param>
    /// <param name="to">To timestamp</param>
    /// <returns>List of measured values</returns>
    public override List<Value> GetLogData(DateTime from, DateTime to)
    {
        return [];
    }

    /// <summary>
    ///  Currently not supported on this device type
    /// </summary>
    /// <returns>Always an error result</returns>
    public override PropertyCommandResult ReadProperties()
    {
        return PropertyCommandResult.Error();
    }

    /// <summary>
    /// Device does not support properties
    /// </summary>
    /// <param name="data"></param>
    /// <returns>Always an error result</returns>
    public override PropertyCommandResult WriteProperties(byte[] data)
    {
        return PropertyCommandResult.Error();
    }

    /// <summary>
    /// Device does not support adjust commands
    /// </summary>
    /// <param name="probeIndex">Index of the target probe component</param>
    /// <param name="type">Measure point type to read</param>
    /// <returns>A successful result holding empty adjust information</returns>
    public override AdjustCommandResult ReadAdjustInfo(byte probeIndex, MeasurePointType type)
    {
        // Unlike the other adjust commands, this returns success with empty adjust info for the
        // given type.
        return AdjustCommandResult.Success(
            RfAdjustCommand.ReadAdjustInfo, new AdjustInfoEmpty(type).SerializeReadParameter());
    }

    /// <summary>
    /// Device does not support adjust commands
    /// </summary>
    /// <param name="probeIndex">Index of the target probe component</param>
    /// <param name="type">Type of the measure point</param>
    /// <param name="refValue">Reference value of the target meassure value</param>
    /// <param name="returnAdjustInfos">Determines if the adjust informations shall be returned</param>
    /// <returns>Always an error result</returns>
    public override AdjustCommandResult Acquire(byte probeIndex, MeasurePointType type, float refValue, bool returnAdjustInfos)
    {
        return AdjustCommandResult.Error(RfAdjustCommand.Acquire, AdjustStatus.InvalidCommand);
    }

    /// <summary>
    /// Device does not support adjust commands
    /// </summary>
    /// <param name="prbIdx">Index of the target probe component</param>
    /// <param name="mpType">Measure point type to read</param>
    /// <param name="ptIdx">Index of the target adjust value</param>
    /// <param name="returnInfos">Determines if the adjust informations shall be returned</param>
    /// <returns>Always an error result</returns>
    public override AdjustCommandResult DeleteAcquired(byte prbIdx, MeasurePointType mpType, byte ptIdx, bool returnInfos)
    {
        return AdjustCommandResult.Error(RfAdjustCommand.DeleteAcquired, AdjustStatus.InvalidCommand);
    }

    /// <summary>
    /// Device does not support adjust commands
    /// </summary>
    /// <param name="probeIndex">Index of the target probe component</param>
    /// <param name="type">Measure point type to read</param>
    /// <param name="returnAdjustInfos">Determines if the adjust informations shall be returned</param>
    /// <param name="deleteAcquiredPoints">Indicates if the acquired points shall be deleted</param>
    /// <param name="adjustDate">Adjust date to be written</param>
    /// <returns>Always an error result</returns>
    public override AdjustCommandResult Adjust(byte probeIndex, MeasurePointType type,
        bool returnAdjustInfos, bool deleteAcquiredPoints, DateTime adjustDate)
    {
        return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.InvalidCommand);
    }

    /// <summary>
    /// Device does not support adjust commands
    /// </summary>
    /// <param name="probeIndex">Index of the target probe component</param>
    /// <param name="type">Measure point type to read</param>
    /// <param name="refValue">Reference value of the target meassure value</param>
    /// <param name="returnAdjustInfos">Determines if the adjust informations shall be returned</param>
    /// <param name="deleteAcquiredPoints">Indicates if the acquired points shall be deleted</param>
    /// <param name="adjustDate">Adjust date to be written</param>
    /// <returns>Always an error result</returns>
    public override AdjustCommandResult AcquireAdjust(byte probeIndex, MeasurePointType type, float refValue,
        bool returnAdjustInfos, bool deleteAcquiredPoints, DateTime adjustDate)
    {
        return AdjustCommandResult.Error(RfAdjustCommand.Acquire, AdjustStatus.InvalidCommand);
    }

    /// <summary>
    /// Device does not support adjust commands
    /// </summary>
    /// <param name="probeIndex">Index of the target probe component</param>
    /// <param name="type">Measure point type to read</param>
    /// <param name="returnAdjustInfos">Determines if the adjust informations shall be returned</param>
    /// <param name="deleteDate">Timestamp to use for deletion</param>
    /// <returns>Always an error result</returns>
    public override AdjustCommandResult DeleteUserAdjust(byte probeIndex, MeasurePointType type,
        bool returnAdjustInfos, DateTime deleteDate)
    {
        return AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust, AdjustStatus.InvalidCommand);
    }

    /// <summary>
    /// Not supported on this device type
    /// </summary>
    /// <param name="probeIndex">Ignored</param>
    /// <param name="value">Ignored</param>
    /// <returns>False</returns>
    public override bool SwitchRelais(int probeIndex, int value)
    {
        return false;
    }
    #endregion
}
