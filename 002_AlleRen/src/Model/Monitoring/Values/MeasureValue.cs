/*
 * One measured quantity with its type, reading and flags. A new instance starts as Unknown, NaN
 * and no flags.
 */
using wDevicePortable.Driver.Enums;

namespace AlleRen.Model.Monitoring.Values
{
  public class MeasureValue
  {
    public MeasurePointType Type { get; set; }
    public float Value { get; set; }
    public MeasurePointFlags Flags { get; set; }

    public MeasureValue()
    {
      Type = MeasurePointType.Unknown;
      Value = float.NaN;
      Flags = MeasurePointFlags.None;
    }
  }
}
