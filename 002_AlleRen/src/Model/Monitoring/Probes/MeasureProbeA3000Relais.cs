/*
 * Exposes one A3000 relay as a probe with a single RelaisState value. Update uses the relay
 * description as the serial, adds the value once at index 0 and copies the state.
 */
using static RoDevicePortable.Driver.A3000.DeviceMeasurement;
using wDevicePortable.Driver.Enums;
using AlleRen.Model.Monitoring.Values;

namespace AlleRen.Model.Monitoring.Probes
{
  public class MeasureProbeA3000Relais : MeasureProbe
  {
    private readonly MeasureValue _relais;

    public MeasureProbeA3000Relais()
    {
      _relais = new MeasureValue { Type = MeasurePointType.RelaisState };
    }

    public void Update(RelaisData relaisData)
    {
      Serial = relaisData.Description;

      if (!Values.Contains(_relais)) Values.Insert(0, _relais);
      _relais.Value = relaisData.Value;
    }
  }
}
