/*
 * Exposes one A3000 digital input as a probe with a single DigitalInput value. Update uses the
 * input description as the serial, adds the value once at index 0 and copies the reading.
 */
using static RoDevicePortable.Driver.A3000.DeviceMeasurement;
using wDevicePortable.Driver.Enums;
using AlleRen.Model.Monitoring.Values;

namespace AlleRen.Model.Monitoring.Probes
{
  public class MeasureProbeA3000DigitalInput : MeasureProbe
  {
    private readonly MeasureValue _digIn;

    public MeasureProbeA3000DigitalInput()
    {
      _digIn = new MeasureValue { Type = MeasurePointType.DigitalInput };
    }

    public void Update(DigitalInputData digInData)
    {
      Serial = digInData.Description;

      if (!Values.Contains(_digIn)) Values.Insert(0, _digIn);
      _digIn.Value = digInData.Value;
    }
  }
}
