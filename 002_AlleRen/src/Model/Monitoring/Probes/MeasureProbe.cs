using System.Collections.Generic;
using AlleRen.Model.Monitoring.Values;

namespace AlleRen.Model.Monitoring.Probes
{
  public class MeasureProbe
  {
    public string Serial { get; set; }
    public List<MeasureValue> Values { get; }

    public MeasureProbe()
    {
      Serial = "?";
      Values = new List<MeasureValue>();
    }

    /// <summary>
    /// Returns 0 when Serial is not a plain unsigned number, which includes the default "?".
    /// </summary>
    public uint GetNumericSerial()
    {
      // hack to get an uint (till now only the serial is available as string)
      uint.TryParse(Serial, out uint ns);
      return ns;
    }
  }
}
