/*
 * Maps a HygroLog probe measurement onto one or two reused MeasureValue entries in the inherited
 * Values list. The probe type decides which entries are present and what they mean: value 1 stays
 * at index 0, and value 2 follows only for combined humidity/temperature types. Each reading
 * passes through CheckValidGetValue, which turns failed statuses into NaN. SetValueAlarmFlags then
 * rebuilds the flags from the quality alarm and the per-channel simulator bits.
 */
using RoDevicePortable.Driver.HygroLog;
using wDevicePortable.Driver.Enums;
using AlleRen.Model.Monitoring.Values;

namespace AlleRen.Model.Monitoring.Probes
{
  public class MeasureProbeHLNT: MeasureProbe
  {
    private readonly MeasureValue _value1;
    private readonly MeasureValue _value2;

    public MeasureProbeHLNT()
    {
      _value1 = new MeasureValue { Type = MeasurePointType.Humidity };
      _value2 = new MeasureValue { Type = MeasurePointType.Temperature };
    }

    public void Update(HygroLogMeasurement.HygroLogProbeMeasurement probeData)
    {
      // The probe description serves as the serial on every update.
      Serial = probeData.Description;

      switch (probeData.Type)
      {
        case HygroLogMeasurement.ProbeType.HortHumiTemp:
        case HygroLogMeasurement.ProbeType.EP_AP:
          // Contains checks keep each instance listed once across repeated updates, and Insert(0)
          // keeps humidity first.
          if (!Values.Contains(_value1)) Values.Insert(0, _value1);
          if (!Values.Contains(_value2)) Values.Add(_value2);
          _value1.Type = MeasurePointType.Humidity;
          _value2.Type = MeasurePointType.Temperature;
          _value1.Value = CheckValidGetValue(probeData.Value1, probeData.Value1Status);
          _value2.Value = CheckValidGetValue(probeData.Value2, probeData.Value2Status);

          // The humidity simulator bit marks value 1 and the temperature simulator bit marks value
          // 2.
          SetValueAlarmFlags(true, true, probeData.SensorQualityAlarm, probeData.HumiSimulator, probeData.TempSimulator);
          break;

        case HygroLogMeasurement.ProbeType.Humi10_100:
        case HygroLogMeasurement.ProbeType.Humi10_100_vuln_sensor:
          if (!Values.Contains(_value1)) Values.Insert(0, _value1);
          if (Values.Contains(_value2)) Values.Remove(_value2);
          _value1.Type = MeasurePointType.Humidity;
          _value1.Value = CheckValidGetValue(probeData.Value1, probeData.Value1Status);
          _value2.Type = MeasurePointType.Unknown;
          _value2.Value = float.NaN;
          // Single-value types pass false for value 2, so its flags end up None regardless of the
          // alarms.
          SetValueAlarmFlags(true, false, probeData.SensorQualityAlarm, probeData.HumiSimulator, false);
          break;

        case HygroLogMeasurement.ProbeType.CTemp:
          if (!Values.Contains(_value1)) Values.Insert(0, _value1);
          if (Values.Contains(_value2)) Values.Remove(_value2);
          _value1.Type = MeasurePointType.Temperature;
          _value1.Value = CheckValidGetValue(probeData.Value1, probeData.Value1Status);
          _value2.Type = MeasurePointType.Unknown;
          _value2.Value = float.NaN;
          SetValueAlarmFlags(true, false, probeData.SensorQualityAlarm, probeData.HumiSimulator, false);
          break;

        case HygroLogMeasurement.ProbeType.IRT:
          if (!Values.Contains(_value1)) Values.Insert(0, _value1);
          if (Values.Contains(_value2)) Values.Remove(_value2);
          _value1.Type = MeasurePointType.SurfaceTemperature;
          _value1.Value = CheckValidGetValue(probeData.Value1, probeData.Value1Status);
          _value2.Type = MeasurePointType.Unknown;
          _value2.Value = float.NaN;
          SetValueAlarmFlags(true, true, probeData.SensorQualityAlarm, probeData.HumiSimulator, false);
          break;

        case HygroLogMeasurement.ProbeType.HortHumi:
          if (!Values.Contains(_value1)) Values.Insert(0, _value1);
          if (Values.Contains(_value2)) Values.Remove(_value2);
          _value1.Type = MeasurePointType.Humidity;
          _value1.Value = CheckValidGetValue(probeData.Value1, probeData.Value1Status);
          _value2.Type = MeasurePointType.Unknown;
          _value2.Value = float.NaN;
          SetValueAlarmFlags(true, false, probeData.SensorQualityAlarm, probeData.HumiSimulator, false);
          break;
        // An unknown probe type removes both values, so the probe exposes none, and all flags are
        // cleared.
        default:
          if (Values.Contains(_value1)) Values.Remove(_value1);
          if (Values.Contains(_value2)) Values.Remove(_value2);
          _value1.Type = MeasurePointType.Unknown;
          _value2.Type = MeasurePointType.Unknown;
          _value1.Value = float.NaN;
          _value2.Value = float.NaN;
          SetValueAlarmFlags(false, false, false, false, false);
          break;
      }


    }

    /// <summary>
    /// The flags are rebuilt on each call. qualityAlarm adds Offset to both values, and
    /// simulator1/simulator2 add Simulator to the matching value. A false value1/value2 then resets
    /// that value to None. Example: qualityAlarm and simulator1 with value2 false give _value1
    /// Offset|Simulator and _value2 None.
    /// </summary>
    private void SetValueAlarmFlags(bool value1, bool value2, bool qualityAlarm, bool simulator1, bool simulator2)
    {
      _value1.Flags = MeasurePointFlags.None;
      _value2.Flags = MeasurePointFlags.None;
      if (qualityAlarm)
      {
        _value1.Flags = _value1.Flags | MeasurePointFlags.Offset;
        _value2.Flags = _value2.Flags | MeasurePointFlags.Offset;
      }
      if (simulator1)
      {
        _value1.Flags = _value1.Flags | MeasurePointFlags.Simulator; 
      }
      if (simulator2)
      {
        _value2.Flags = _value2.Flags | MeasurePointFlags.Simulator;
      }
      if (!value1)
        _value1.Flags = MeasurePointFlags.None;
      if (!value2)
        _value2.Flags = MeasurePointFlags.None;
    }

    /// <summary>
    /// TooBig and TooSmall still pass the raw reading through. Every other status, including any
    /// not listed here, yields NaN.
    /// </summary>
    private static float CheckValidGetValue(float value, HygroLogMeasurement.HygroLogValueMeasurementStatus valueStatus)
    {
      // in case the device returns values outside valid measurement range
      switch (valueStatus.Value)
      {
        case HygroLogMeasurement.ValueStatus.Valid:
        case HygroLogMeasurement.ValueStatus.RangeNotChecked:
        case HygroLogMeasurement.ValueStatus.TooBig:
        case HygroLogMeasurement.ValueStatus.TooSmall:
          return value;
        default:
          return float.NaN;
      }
    }
  }
}
