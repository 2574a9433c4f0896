/*
 * Presents one OPC UA reading as a device with a single probe holding a single value, so it fits
 * the BaseDevice polling model. The constructor creates that probe and value. Update looks up the
 * current string reading for the serial in the shared IOpcUaMonitoring, converts it to a float (a
 * number first, then true/false as 1/0), stores it and raises OnUpdateDone. Property, adjustment,
 * log and relay calls are not supported: they return errors, an empty list or false.
 * ReadAdjustInfo is the exception and succeeds with empty adjust info.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using wDevicePortable.Driver.Enums;
using AlleRen.Model.Database;
using AlleRen.Model.Monitoring.A3000F;
using AlleRen.Model.Monitoring.OpcUa;
using AlleRen.Model.Monitoring.Probes;
using AlleRen.Model.Monitoring.Values;

namespace AlleRen.Model.Monitoring
{
  public class MeasureDeviceOpcUa : BaseDevice
  {
    private readonly IOpcUaMonitoring _opcUaMonitoring;

    /// <summary>
    /// Numerical serial number used to look up the current value and host.
    /// </summary>
    public int SerialNr { get; }

    public MeasureDeviceOpcUa(int sqlid, int intervall, List<int> usedProbes, int serial, IOpcUaMonitoring opcUaMonitoring)
      : base(sqlid, intervall, usedProbes)
    {
      _opcUaMonitoring = opcUaMonitoring;

      SerialNr = serial;
      // Serial holds the string form that the probe and base class use. SerialNr is the integer
      // key for the monitoring lookups.
      Serial = serial.ToString();

      // Update writes only to Probes[0].Values[0], so this probe and value must exist before the
      // first Update. The value starts as NaN and stays so until a reading parses.
      Probes.Add(new MeasureProbe { Serial = Serial });
      Probes[0].Values.Add(new MeasureValue { Type = MeasurePointType.None, Flags = MeasurePointFlags.None, Value = float.NaN });
    }

    public override void Update()
    {
      OpcUaCurrentValue currentValue = _opcUaMonitoring.GetCurrentValue(SerialNr);

      // Invariant culture makes "21.5" parse the same on any system locale. A null currentValue
      // gives a null string, so both parses fail and value stays NaN.
      float value = float.TryParse(currentValue?.Value, CultureInfo.InvariantCulture, out float parsedValue) ? parsedValue : float.NaN;
      bool? boolValue = bool.TryParse(currentValue?.Value, out bool parsedBoolValue) ? parsedBoolValue : null;

      // A numeric string takes precedence. Only when it fails does "True" become 1 or "false"
      // become 0.
      if (float.IsNaN(value) && boolValue != null)
        value = boolValue.Value ? 1 : 0;

      // When parsing fails, the assignments below are skipped, so the probe keeps its previous
      // reading while Available turns false.
      Available = !float.IsNaN(value);
      if (Available)
      {
        Probes[0].Values[0].Type = currentValue.Type;
        Probes[0].Values[0].Value = value;
      }
      // Raised on every call, success or failure, so listeners also see communication failures.
      OnUpdateDone(new UpdateDoneEventArgs { Result = Available, TimeStamp = DateTime.UtcNow.RoundDown(TimeSpan.FromSeconds(1)), StatusMsg = Available ? "OK" : "Communication failed" });
    }

    /// <summary>
    /// Returns the host address of the configured device or string.Empty
    /// </summary>
    /// <returns>Host address of device</returns>
    public string GetHostAddress()
    {
      // A missing host becomes string.Empty, so callers need no null check.
      return _opcUaMonitoring.GetHostForSerial(SerialNr) ?? string.Empty;
    }

    public override void Check()
    {
    }

    public override List<Value> GetLogData(DateTime from, DateTime to)
    {
      return new List<Value>();
    }

    public override PropertyCommandResult ReadProperties()
    {
      return PropertyCommandResult.Error();
    }

    public override PropertyCommandResult WriteProperties(byte[] data)
    {
      return PropertyCommandResult.Error();
    }

    public override AdjustCommandResult Acquire(byte probeIndex, MeasurePointType type, float refValue, bool returnAdjustInfos)
    {
      return AdjustCommandResult.Error(RfAdjustCommand.Acquire, AdjustStatus.NotSupported);
    }

    public override AdjustCommandResult AcquireAdjust(byte probeIndex, MeasurePointType type, float refValue, bool returnAdjustInfos, bool deleteAcquiredPoints, DateTime adjustDate)
    {
      return AdjustCommandResult.Error(RfAdjustCommand.AcquireAdjust, AdjustStatus.NotSupported);
    }

    public override AdjustCommandResult Adjust(byte probeIndex, MeasurePointType type, bool returnAdjustInfos, bool deleteAcquiredPoints, DateTime adjustDate)
    {
      return AdjustCommandResult.Error(RfAdjustCommand.Adjust, AdjustStatus.NotSupported);
    }

    public override AdjustCommandResult DeleteAcquired(byte probeIndex, MeasurePointType type, byte ptIdx, bool returnAdjustInfos)
    {
      return AdjustCommandResult.Error(RfAdjustCommand.DeleteAcquired, AdjustStatus.NotSupported);
    }

    public override AdjustCommandResult DeleteUserAdjust(byte probeIndex, MeasurePointType type, bool returnAdjustInfos, DateTime deleteDate)
    {
      return AdjustCommandResult.Error(RfAdjustCommand.DeleteUserAdjust, AdjustStatus.NotSupported);
    }

    public override AdjustCommandResult ReadAdjustInfo(byte probeIndex, MeasurePointType type)
    {
      // Unlike the other adjust commands, this one answers with empty adjust info for the
      // requested type instead of NotSupported.
      return AdjustCommandResult.Success(RfAdjustCommand.ReadAdjustInfo, new AdjustInfoEmpty(type).SerializeReadParameter());
    }

    public override bool SwitchRelais(int probeIndex, int value)
    {
      return false;
    }
  }
}
