/*
 * Adds live readings to the hello data: the base constructor takes the identity channels, then the
 * same hex is decoded again for measurement, clock and battery channels, each left null when
 * missing.
 */
using System;
using System.Collections.Generic;

namespace JaldaTro.Model
{
  /// <summary>
  /// Class to read as hello packet already received over the radio
  /// </summary>
  public class HelloLiveEntry : HelloEntry
  {
    public uint? AGE { get; set; }

    public DateTime? UpdateDate { get; set; }
    
    public float? Value0 { get; set; }
    public float? Value1 { get; set; }
    public float? Value2 { get; set; }
    /// <summary>
    /// Used battery in percent.
    /// </summary>
    public float? BatteryUsed { get; set; }
    /// <summary>
    /// Battery voltage in Volt
    /// </summary>
    public float? Voltage { get; set; }
    public HelloLiveEntry(string hexdata) : base(hexdata)
    {
      Dictionary<int, Decode.ChannelEntry> decodeResult = Decode.DecodeMemory(hexdata);
      // Channels 0–2 are read as floats, which DecodeMemory sets only for lead bytes below 0x7F.
      if (decodeResult.ContainsKey(0))
      {
        Value0 = decodeResult[0].ValueFloat.Value;
      }
      if (decodeResult.ContainsKey(1))
      {
        Value1 = decodeResult[1].ValueFloat.Value;
      }
      if (decodeResult.ContainsKey(2))
      {
        Value2 = decodeResult[2].ValueFloat.Value;
      }
      if (decodeResult.ContainsKey(Decode.HK_AGE))
      {
        this.AGE = (uint)decodeResult[Decode.HK_AGE].ValueInteger.Value;
      }
      if (decodeResult.ContainsKey(Decode.HK_RTC_DEVICE))
      {
        // The clock counts 2-second steps after the fixed epoch in the code, so a value of 100
        // gives 200 seconds after it.
        DateTime secDate = new DateTime(1998, 1, 1);
        this.UpdateDate = secDate.AddSeconds((uint)(decodeResult[Decode.HK_RTC_DEVICE].ValueInteger.Value) * 2);
      }
      if (decodeResult.ContainsKey(Decode.HK_BAT))
      {
        // Millivolts to volts, e.g. 3600 gives 3.6; the used-battery value is in tenths of a
        // percent, e.g. 125 gives 12.5.
        this.Voltage = (float)decodeResult[Decode.HK_BAT].ValueInteger.Value / 1000.0f;
      }
      if (decodeResult.ContainsKey(Decode.HK_BAT_USED))
      {
        this.BatteryUsed = (float)decodeResult[Decode.HK_BAT_USED].ValueInteger.Value / 10.0f;
      }
    }

    /// <summary>
    /// True when any measurement channel was decoded; battery and clock fields are not considered.
    /// </summary>
    public bool HasValue()
    {
      return (Value0.HasValue || Value1.HasValue || Value2.HasValue);
    }
  }
}
