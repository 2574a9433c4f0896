/*
 * Turns one A3000 probe record into one or two MeasureValue entries in the inherited Values list.
 * Two MeasureValue instances are created once and reused. Update inserts or removes them according
 * to the probe type, so value 1 sits at index 0 and value 2 follows only for the combined
 * humidity/temperature device. Readings are converted to percent and °C. SetValueAlarmFlags
 * rebuilds the Offset and Simulator flags from the alarm byte on each update.
 */
using static RoDevicePortable.Driver.A3000.DeviceMeasurement;
using wDevicePortable.Driver.Enums;
using AlleRen.Model.Monitoring.Values;

namespace AlleRen.Model.Monitoring.Probes
{
  public class MeasureProbeA3000 : MeasureProbe
  {
    // the A3000 device type needs two values, the other probe types one value only
    private readonly MeasureValue _value1;
    private readonly MeasureValue _value2;

    public MeasureProbeA3000()
    {
      _value1 = new MeasureValue { Type = MeasurePointType.Humidity };
      _value2 = new MeasureValue { Type = MeasurePointType.Temperature };
    }

    public void Update(ProbeData probeData, MeasureDeviceA3000 dev)
    {
      // The serial is replaced from the probe data on every update.
      Serial = probeData.ProbeSerial;

      var device = dev.Driver;
      int alarmByte = probeData.AlarmByte;
      // alarm flags are invalid with USB data!
      if (device.DriverType == RoDevicePortable.Driver.A3000.DeviceBase.RoDriverType.A3000F)
        alarmByte = 0;

      switch (probeData.Type)
      {
        case ProbeData.ProbeType.A3000Device:
          // The Contains checks keep each instance in the list once across repeated updates, and
          // Insert(0) keeps value 1 first.
          if (!Values.Contains(_value1)) Values.Insert(0, _value1);
          if (!Values.Contains(_value2)) Values.Add(_value2);
          _value1.Type = MeasurePointType.Humidity;
          _value2.Type = MeasurePointType.Temperature;
          _value1.Value = probeData.Humi;
          // Converted just below. A humidity unit without '%' is a fraction, so 0.45 becomes 45. A
          // temperature unit containing 'f' in any case is Fahrenheit, so 77 becomes (77 - 32) /
          // 1.8 = 25.
          _value2.Value = probeData.Temp;

          // we always want percent, a3000 gives us RH fraction 0..1
          if (probeData.HumiUnit.IndexOf('%') == -1) _value1.Value = _value1.Value * 100;
          // we always want °C
          if (probeData.TempUnit.ToLowerInvariant().IndexOf('f') != -1) _value2.Value = (_value2.Value - 32.0f) / 1.8f;

          SetValueAlarmFlags(true, true, (AlarmBits)alarmByte);
          break;

        case ProbeData.ProbeType.TemperatureProbe:
          if (!Values.Contains(_value1)) Values.Insert(0, _value1);
          if (Values.Contains(_value2)) Values.Remove(_value2);
          _value1.Type = MeasurePointType.Temperature;
          _value2.Type = MeasurePointType.Unknown;
          // Single-value probes other than CTemp take their reading from the Humi field, whatever
          // the quantity. _value2 is dropped from the list and reset to Unknown/NaN.
          _value1.Value = probeData.Humi;
          _value2.Value = float.NaN;
          SetValueAlarmFlags(true, false, (AlarmBits)alarmByte);
          break;

        case ProbeData.ProbeType.SurfaceTemperatureProbe:
          if (!Values.Contains(_value1)) Values.Insert(0, _value1);
          if (Values.Contains(_value2)) Values.Remove(_value2);
          _value1.Type = MeasurePointType.SurfaceTemperature;
          _value2.Type = MeasurePointType.Unknown;
          _value1.Value = probeData.Humi;
          _value2.Value = float.NaN;
          SetValueAlarmFlags(true, false, (AlarmBits)alarmByte);
          break;

        case ProbeData.ProbeType.PressureProbe:
          if (!Values.Contains(_value1)) Values.Insert(0, _value1);
          if (Values.Contains(_value2)) Values.Remove(_value2);
          _value1.Type = MeasurePointType.Pressure;
          _value2.Type = MeasurePointType.Unknown;
          _value1.Value = probeData.Humi;
          _value2.Value = float.NaN;
          SetValueAlarmFlags(true, false, (AlarmBits)alarmByte);
          break;

        case ProbeData.ProbeType.WaterActivityProbe:
        case ProbeData.ProbeType.A3000WaterActivityDevice:
          if (!Values.Contains(_value1)) Values.Insert(0, _value1);
          if (Values.Contains(_value2)) Values.Remove(_value2);
          _value1.Type = MeasurePointType.WaterActivity;
          _value2.Type = MeasurePointType.Unknown;
          _value1.Value = probeData.Humi;
          _value2.Value = float.NaN;
          SetValueAlarmFlags(true, false, (AlarmBits)alarmByte);
          break;

        case ProbeData.ProbeType.CTempProbe:
          if (!Values.Contains(_value1)) Values.Insert(0, _value1);
          if (Values.Contains(_value2)) Values.Remove(_value2);
          _value1.Type = MeasurePointType.Temperature;
          _value2.Type = MeasurePointType.Unknown;
          // CTemp reads the Temp field instead and gets the same Fahrenheit conversion.
          _value1.Value = probeData.Temp;
          _value2.Value = float.NaN;
          // we always want °C
          if (probeData.TempUnit.ToLowerInvariant().IndexOf('f') != -1) _value1.Value = (_value1.Value - 32.0f) / 1.8f;
          SetValueAlarmFlags(true, false, (AlarmBits)alarmByte);
          break;

        // An unknown type removes both values, so the probe exposes none. For A3000F the flags are
        // left as they are.
        default:
          if (Values.Contains(_value1)) Values.Remove(_value1);
          if (Values.Contains(_value2)) Values.Remove(_value2);
          _value1.Type = MeasurePointType.Unknown;
          _value2.Type = MeasurePointType.Unknown;
          _value1.Value = float.NaN;
          _value2.Value = float.NaN;
          // for A3000F type we need the alarm bits of the device (set in HandleProbesResponse)
          if (device.DriverType != RoDevicePortable.Driver.A3000.DeviceBase.RoDriverType.A3000F)
            SetValueAlarmFlags(false, false, (AlarmBits)probeData.AlarmByte);
          break;
      }
    }

    /// <summary>
    /// The flags are rebuilt on each call. QualityAlarm adds Offset, and CalibrationReminder or
    /// CalibrationIssue adds Simulator. A false value1/value2 then resets that value to None.
    /// Example: QualityAlarm plus CalibrationIssue on a single-value probe gives _value1
    /// Offset|Simulator and _value2 None.
    /// </summary>
    private void SetValueAlarmFlags(bool value1, bool value2, AlarmBits alarmByte)
    {
      _value1.Flags = MeasurePointFlags.None;
      _value2.Flags = MeasurePointFlags.None;
      if (alarmByte.HasFlag(AlarmBits.QualityAlarm))
      {
        _value1.Flags = _value1.Flags | MeasurePointFlags.Offset;
        _value2.Flags = _value2.Flags | MeasurePointFlags.Offset;
      }
      if (alarmByte.HasFlag(AlarmBits.CalibrationReminder) || alarmByte.HasFlag(AlarmBits.CalibrationIssue))
      {
        _value1.Flags = _value1.Flags | MeasurePointFlags.Simulator;
        _value2.Flags = _value2.Flags | MeasurePointFlags.Simulator;
      }
      if (!value1)
        _value1.Flags = MeasurePointFlags.None;
      if (!value2)
        _value2.Flags = MeasurePointFlags.None;
    }
  }
}
