/*
 * Exposes one HygroLog relay as a probe with a single RelaisState value. Update uses the relay
 * name as the serial, adds the value once at index 0 and copies the state.
 */
using RoDevicePortable.Driver.HygroLog;
using wDevicePortable.Driver.Enums;
using AlleRen.Model.Monitoring.Values;

namespace AlleRen.Model.Monitoring.Probes
{
  public class MeasureProbeHLNTRelais : MeasureProbe
  {
    private readonly MeasureValue _relais;

    public MeasureProbeHLNTRelais()
    {
      _relais = new MeasureValue { Type = MeasurePointType.RelaisState };
    }

    public void Update(HygroLogMeasurement.HygroLogRelaisStatus relaisData)
    {
      Serial = relaisData.Name;

      if (!Values.Contains(_relais)) Values.Insert(0, _relais);
      _relais.Value = relaisData.Value;
    }
  }
}
